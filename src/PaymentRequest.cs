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
}
