/*
 * Data shapes serialized with Newtonsoft.Json for the hotel payment request, their lowercase
 * property names becoming the JSON field names; the response type carries a transaction id and an
 * error code. A Payment's currency defaults to the currency in the application settings unless
 * set.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.IxteTra
{
    public class PaymentRequest
    {
        public string roomStayId { get; set; }
        public string guestId { get; set; }
        public List<Service> services { get; set; }
        public string paymentMethod { get; set; }
        public Receipt receipt { get; set; }
    }

    public class PaymentResponse
    {
        public string transactionId { get; set; }
        public string errorCode { get; set; }
    }

    public class Payment
    {
        public decimal amount { get; set; }
        public string currency { get; set; } = Properties.Settings.Default.currency;
    }


    public class Receipt
    {
        [JsonIgnore]
        public PaymentMethodType PaymentMethodAttributeType { get; set; }
        /// <summary>
        /// JsonIgnore keeps the enum itself out of the JSON, so it is sent only as its name through
        /// this read-only string.
        /// </summary>
        public string paymentMethodAttribute => PaymentMethodAttributeType.ToString();
    }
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
