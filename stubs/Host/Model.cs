/*
 * Stand-in data of the POS host: plain objects behind the API's order, payment and screen types.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;

namespace Host
{
    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public OrderStatus Status { get; set; }
        public DateTime? CloseTime { get; set; }
        public decimal ResultSum { get; set; }
        public int Revision { get; set; }
        public Guid LastChangedTerminalId { get; set; }
        public bool IsFastFoodOrder { get; set; }
        public bool IsFiscalizedBeforePayment { get; set; }
        public IReadOnlyList<IPaymentItem> Payments { get; set; } = new List<IPaymentItem>();
        public IReadOnlyList<IOrderRootItem> Items { get; set; } = new List<IOrderRootItem>();
        public IReadOnlyList<ITable> Tables { get; set; } = new List<ITable> { new Table() };
        public Dictionary<string, ExternalDataItem> ExternalData { get; } = new Dictionary<string, ExternalDataItem>();
    }

    public class ProductItem : IOrderProductItem, IProduct
    {
        public bool Deleted { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; set; }
        public string Name { get; set; }
        public IProduct Product => this;
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; set; } = new List<IOrderModifierItem>();
    }

    public class ModifierItem : IOrderModifierItem
    {
        public decimal ResultSum { get; set; }
    }

    public class Table : ITable, IRestaurantSection
    {
        public bool FiscalChequeBeforePaymentEnabled { get; set; }
        public IRestaurantSection RestaurantSection => this;
    }

    public class PastOrder : IPastOrder
    {
        public IReadOnlyDictionary<string, string> PublicExternalData { get; set; } = new Dictionary<string, string>();
        public IReadOnlyList<IPastOrderPayment> Payments { get; set; } = new List<IPastOrderPayment>();
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public bool PrintCheque { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class PastOrderPayment : IPastOrderPayment
    {
        public IPaymentType PaymentType { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public decimal Sum { get; set; }
        public IPaymentType Type { get; set; }
        public object AdditionalData { get; set; }
    }

    public class PaymentDataContext : IPaymentDataContext
    {
        private string rollbackData;
        public void SetRollbackData(string data) => rollbackData = data;
        public string GetRollbackData() => rollbackData;
    }

    public class User : IUser
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public string Name { get; set; }
    }

    public class SplitOrderInfo : ISplitOrderInfo
    {
        public IPointOfSale PointOfSale { get; set; }
    }

    public class Credentials : ICredentials { }

    public class OrderPayScreen : IOrderPayScreen
    {
        public IOrder Order { get; set; }
    }
}
