using Resto.Front.Api.IxteTra.Properties;

namespace Resto.Front.Api.IxteTra
{
    public class Payment
    {
        public decimal amount { get; set; }
        public string currency { get; set; } = Settings.Default.currency;
    }
}
