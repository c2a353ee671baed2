using Newtonsoft.Json;

namespace Resto.Front.Api.IxteTra
{
    public class Receipt
    {
        [JsonIgnore]
        public PaymentMethodType PaymentMethodAttributeType { get; set; }
        public string paymentMethodAttribute { get { return PaymentMethodAttributeType.ToString(); } }
    }
}
