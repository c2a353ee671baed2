namespace Resto.Front.Api.IxteTra
{
    public class Service
    {
        public string name { get; set; }
        public Amount total { get; set; }
        public Payment payment { get; set; }
        public string serviceKind { get; set; }
        public string vatKind { get; set; }
        public decimal vat { get; set; }
    }
}
