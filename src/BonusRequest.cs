/*
 * Plain data classes that shape a bonus request: a timestamp plus a list of services, each with
 * quantity, cash amount and coupons.
 */
namespace Resto.Front.Api.IxteTra
{
    using System;
    using System.Collections.Generic;

    public class BonusRequest
    {
        public List<Service> services { get; set; }
        public DateTime dateTime { get; set; }
    }

    public class Service
    {
        public long serviceId { get; set; }
        public long serviceName { get; set; }
        public decimal cashAmount { get; set; }
        public IEnumerable<Coupon> coupons { get; set; }
        public long quantity { get; set; }

    }

    /// <summary>
    /// Each coupon pairs a code with its discount value.
    /// </summary>
    public class Coupon
    {
        public string code { get; set; }
        public decimal discount { get; set; }
    }
}
