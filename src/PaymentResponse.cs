namespace Resto.Front.Api.IxteTra
{
    public class PaymentResponse
    {
        public string transactionId { get; set; }
        public string errorCode { get; set; }
    }
}
