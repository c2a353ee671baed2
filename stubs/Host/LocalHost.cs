/*
 * Stand-in for the POS host: keeps orders, past orders, payment types and users in memory, raises
 * notifications through Rx subjects, stores order external data and registrations. Signing in by
 * pin is a plain stand-in that accepts any pin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.UI;

namespace Host
{
    public class LocalHost : IOperationService, INotificationService, IIntegrationService, ILog, IHostTerminalSettings
    {
        public string DataPath { get; set; } = Path.Combine(Path.GetTempPath(), "ixtetra-host");
        public bool IsMainTerminal { get; set; } = true;
        public PointOfSale PointOfSale { get; } = new PointOfSale { Name = "Бар" };
        public Dictionary<Guid, Order> Orders { get; } = new Dictionary<Guid, Order>();
        public Dictionary<Guid, PastOrder> PastOrders { get; } = new Dictionary<Guid, PastOrder>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<User> Users { get; } = new List<User>();
        public List<IPaymentProcessor> PaymentSystems { get; } = new List<IPaymentProcessor>();
        public List<IChequeTaskProcessor> ChequeTaskProcessors { get; } = new List<IChequeTaskProcessor>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Buttons { get; } = new List<string>();

        public Subject<(IOrder order, IViewManager vm, IOperationService os)> BeforeProceedOrderPaymentSubject { get; } = new Subject<(IOrder, IViewManager, IOperationService)>();
        public Subject<(IPaymentItem payment, IOrder order, IViewManager vm)> BeforePaymentAddedSubject { get; } = new Subject<(IPaymentItem, IOrder, IViewManager)>();
        public Subject<(IOrder order, Guid terminalId, IUser user)> OrderStornedSubject { get; } = new Subject<(IOrder, Guid, IUser)>();
        public Subject<(IOrder order, Guid[] newOrderIds, IUser user)> OrderSplittedSubject { get; } = new Subject<(IOrder, Guid[], IUser)>();
        public Subject<IScreen> ScreenChangedSubject { get; } = new Subject<IScreen>();
        public Subject<EntityChangedEventArgs<IOrder>> OrderChangedSubject { get; } = new Subject<EntityChangedEventArgs<IOrder>>();

        public IObservable<(IOrder order, IViewManager vm, IOperationService os)> BeforeProceedOrderPayment => BeforeProceedOrderPaymentSubject;
        public IObservable<(IPaymentItem payment, IOrder order, IViewManager vm)> BeforePaymentAdded => BeforePaymentAddedSubject;
        public IObservable<(IOrder order, Guid terminalId, IUser user)> OrderStorned => OrderStornedSubject;
        public IObservable<(IOrder order, Guid[] newOrderIds, IUser user)> OrderSplittedByCashRegisters => OrderSplittedSubject;
        public IObservable<IScreen> ScreenChanged => ScreenChangedSubject;
        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => OrderChangedSubject;

        public void Info(string message) => Console.WriteLine($"INFO  {message}");
        public void Error(string message) => Console.WriteLine($"ERROR {message}");

        public string GetDataStorageDirectoryPath() => Directory.CreateDirectory(DataPath).FullName;

        private static IDisposable Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return Disposable.Create(() => list.Remove(item));
        }

        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor) => Add(PaymentSystems, processor);
        public IDisposable RegisterChequeTaskProcessor(IChequeTaskProcessor processor) => Add(ChequeTaskProcessors, processor);
        public IEnumerable<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) => PaymentTypes.Where(t => t.PaymentSystemKey == paymentSystemKey);
        public IEnumerable<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public IEnumerable<IPointOfSale> GetHostTerminalPointsOfSale() => new[] { PointOfSale };
        public IHostTerminalSettings GetHostTerminalSettings() => this;
        public IOrder GetOrderById(Guid orderId) => Orders[orderId];
        public IOrder TryGetOrderById(Guid orderId) => Orders.TryGetValue(orderId, out var order) ? order : null;
        public IPastOrder GetPastOrder(Guid orderId) => PastOrders[orderId];
        public IUser GetUserById(Guid userId) => Users.FirstOrDefault(u => u.Id == userId);
        public ISplitOrderInfo NeedToSplitOrderBeforePayment(IOrder order) => new SplitOrderInfo { PointOfSale = PointOfSale };
        public ICredentials AuthenticateByPin(string pin) => new Credentials();
        public void AddWarningMessage(string message, string caption) => Warnings.Add(message);

        public void AddOrderExternalData(string key, ExternalDataItem value, IOrder order, ICredentials credentials)
        {
            var stored = Orders[order.Id];
            stored.ExternalData[key] = value;
            stored.Revision++;
        }

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            Orders[order.Id].ExternalData.TryGetValue(key, out var item) ? item.Value : null;

        public IReadOnlyDictionary<string, string> GetOrderAllExternalData(IOrder order, bool includePrivate) =>
            Orders[order.Id].ExternalData.Where(d => includePrivate || d.Value.IsPublic).ToDictionary(d => d.Key, d => d.Value.Value);

        /// <summary>
        /// Only the caption is kept here; the callback is never invoked and the other arguments are
        /// dropped, while the host shows the button on the payment screen and calls the callback
        /// when it is pressed.
        /// </summary>
        public IDisposable AddButtonToPaymentScreen(string caption, bool isChecked, bool isEnabled, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, string iconGeometry) => Add(Buttons, caption);

        /// <summary>
        /// As above for the order edit screen: the button is only recorded, and its callback is
        /// never called here.
        /// </summary>
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, string iconGeometry) => Add(Buttons, caption);
    }
}
