/*
 * Stand-in for the POS host's data contracts: orders, payments, screens, users and cheque tasks,
 * with only the members the plug-in reads.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Updated }

    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(EntityEventType eventType, T entity) { EventType = eventType; Entity = entity; }
        public EntityEventType EventType { get; }
        public T Entity { get; }
    }

    public class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic) { Value = value; IsPublic = isPublic; }
        public string Value { get; }
        public bool IsPublic { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public interface IOrder
    {
        Guid Id { get; }
        OrderStatus Status { get; }
        DateTime? CloseTime { get; }
        decimal ResultSum { get; }
        int Revision { get; }
        Guid LastChangedTerminalId { get; }
        bool IsFastFoodOrder { get; }
        bool IsFiscalizedBeforePayment { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<ITable> Tables { get; }
    }

    public interface IOrderRootItem { }

    public interface IOrderProductItem : IOrderRootItem
    {
        bool Deleted { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
        IProduct Product { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderModifierItem
    {
        decimal ResultSum { get; }
    }

    public interface IProduct
    {
        string Name { get; }
    }

    public interface ITable
    {
        IRestaurantSection RestaurantSection { get; }
    }

    public interface IRestaurantSection
    {
        bool FiscalChequeBeforePaymentEnabled { get; }
    }

    public interface IPastOrder
    {
        IReadOnlyDictionary<string, string> PublicExternalData { get; }
        IReadOnlyList<IPastOrderPayment> Payments { get; }
    }

    public interface IPastOrderPayment
    {
        IPaymentType PaymentType { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Credit }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool PrintCheque { get; }
    }

    public interface IPaymentItem
    {
        decimal Sum { get; }
        IPaymentType Type { get; }
        object AdditionalData { get; }
    }

    public class CreditPaymentItemAdditionalData
    {
        public Guid CounteragentUserId { get; set; }
    }

    public interface IPaymentDataContext
    {
        void SetRollbackData(string data);
        string GetRollbackData();
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        string Name { get; }
    }

    public interface IHostTerminalSettings
    {
        bool IsMainTerminal { get; }
    }

    public interface ISplitOrderInfo
    {
        IPointOfSale PointOfSale { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
        string Name { get; }
    }

    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderEditScreen : IScreenWithOrder { }

    public interface IOrderPayScreen : IScreenWithOrder { }

    public interface ISectionSchemaScreen : IScreen { }

    public interface IOrdersByTablesScreen : IScreen { }
}

namespace Resto.Front.Api.Data.Device
{
    public class CashRegisterChequeExtensions
    {
        public Guid? PastOrderId { get; set; }
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class PostResult { }

    public class BeforeDoChequeActionResult { }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class ChequeTask
    {
        public Guid OrderId { get; set; }
        public bool IsCancellation { get; set; }
        public bool IsRefund { get; set; }
        public List<ChequeCardPayment> CardPayments { get; set; } = new List<ChequeCardPayment>();
    }

    public class ChequeCardPayment
    {
        public string Name { get; set; }
    }

    public class Ffd11CorrectionTask { }
}
