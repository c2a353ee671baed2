/*
 * Connects the point-of-sale host to the hotel system in one of two modes, chosen by the fz_54
 * setting. With the setting off, two payment processors are registered. With it on, payment
 * notifications are hooked so that payments of two named credit types are charged to a guest's
 * room stay before the order is paid. Guest choices per order live in Storage, filled by the Add
 * guest buttons, the payment hook and order splitting, and read back when payments are sent.
 * Transaction ids are kept in Storage or in the order's "CashlessTD" external data, and the
 * storno, past-order return and order-deleted paths use them to cancel charges. WPF dialogs always
 * run through Application.Current's dispatcher, which the constructor creates when the host has
 * none.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.IxteTra.Helpers;
using Resto.Front.Api.IxteTra.Logger;
using Resto.Front.Api.IxteTra.Models;
using Resto.Front.Api.IxteTra.Properties;
using Resto.Front.Api.IxteTra.Windows;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.IxteTra
{
    /// <summary>
    /// Plugin entry class: the host calls its constructor to start it and Dispose to stop it, and
    /// it also receives screen changes and order changes as an observer.
    /// </summary>
    [PluginLicenseModuleId(21043818)]
    public class IxteTra : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
    {
        /// <summary>
        /// Lazily filled caches behind the static properties below; a null lookup result is not
        /// cached, so a missing payment type is searched for again on each read.
        /// </summary>
        public static IPaymentType _creditPaymentType;
        public static IPaymentType _depositPaymentType;
        public static IPaymentType _paymentType;
        public static IPaymentType _paymentType2;
        /// <summary>
        /// Disposables for the registrations and subscriptions made in the constructor; Dispose
        /// pops them in reverse order of creation.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private static readonly PluginLogger _logger = new PluginLogger("IxteTra");
        /// <summary>
        /// Ids of the payment types the plugin handles itself in the active mode; an entry is null
        /// when its type was not found. Closed orders with payments of any other type are sent to
        /// the hotel in OnNext.
        /// </summary>
        public Guid? [] _validPaymentsTypeIds;

        /// <summary>
        /// Created only when fz_54 is off; PaymentType and PaymentType2 read their
        /// PaymentSystemKey, so those properties must not be read before the constructor has
        /// created them.
        /// </summary>
        static TravelinePaymentProcessor processor;
        static TravelineCreditPaymentProcessor processor2;

        /// <summary>
        /// First active payment type bound to the payment system key of processor.
        /// </summary>
        public static IPaymentType PaymentType
        {
            get
            {
                if (_paymentType == null)
                {
                    _paymentType = PluginContext.Operations.GetActivePaymentTypes(processor.PaymentSystemKey).FirstOrDefault();
                }

                return _paymentType;
            }
        }

        /// <summary>
        /// Same lookup as PaymentType, using processor2's payment system key.
        /// </summary>
        public static IPaymentType PaymentType2
        {
            get
            {
                if (_paymentType2 == null)
                {
                    _paymentType2 = PluginContext.Operations.GetActivePaymentTypes(processor2.PaymentSystemKey).FirstOrDefault();
                }

                return _paymentType2;
            }
        }

        /// <summary>
        /// Read once when the type is initialised, so a changed setting applies only after the
        /// plugin is loaded again; false selects processor mode and true selects notification mode.
        /// </summary>
        public static bool use_fz54 = Settings.Default.fz_54;

        /// <summary>
        /// Ids of past orders already cancelled by ReturnPastOrder, so a repeated call for the same
        /// order does not cancel its transaction a second time.
        /// </summary>
        private static List<Guid> stornedOrders = new List<Guid>();

        /// <summary>
        /// Credit-kind payment type whose name equals the credit_payment_key setting; together with
        /// DepositPaymentType it marks room charges in notification mode.
        /// </summary>
        public static IPaymentType CreditPaymentType
        {
            get
            {
                if (_creditPaymentType == null)
                {
                    _creditPaymentType = PluginContext.Operations
                        .GetPaymentTypes()
                        .FirstOrDefault(x => x.Kind == PaymentTypeKind.Credit && x.Name == Settings.Default.credit_payment_key);
                }

                return _creditPaymentType;
            }
        }

        /// <summary>
        /// Same lookup as CreditPaymentType, matched against deposit_payment_key; payments of this
        /// type are checked against the guest's deposit amount before charging.
        /// </summary>
        public static IPaymentType DepositPaymentType
        {
            get
            {
                if (_depositPaymentType == null)
                {
                    _depositPaymentType = PluginContext.Operations
                        .GetPaymentTypes()
                        .FirstOrDefault(x => x.Kind == PaymentTypeKind.Credit && x.Name == Settings.Default.deposit_payment_key);
                }

                return _depositPaymentType;
            }
        }

        //Освобождение плагина
        public void Dispose()
        {
            // Stack order means the last subscription made is the first released.
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();

            // Stops the dispatcher of Application.Current, whichever one InitializeUiDispatcher
            // found or started.
            ShutdownUiDispatcher();
        }

        public IxteTra()
        {
            try
            {
                // Must come first: every dialog below is shown through
                // Application.Current.Dispatcher, which is null until a WPF application exists.
                InitializeUiDispatcher();

                subscriptions = new Stack<IDisposable>();

                LogSettings();

                _logger.Info($"use_fz54 {use_fz54}");

                // Processor mode: both processors are registered as payment systems, after which
                // PaymentType and PaymentType2 can be read.
                if (!use_fz54)
                {

                    processor = new TravelinePaymentProcessor();
                    processor2 = new TravelineCreditPaymentProcessor();

                    subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(processor));
                    subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(processor2));
                }
                else
                {
                    // Notification mode: BeforePaymentAdded stores the chosen guest and
                    // BeforeProceedOrderPayment then sends the charge; storno handling is
                    // subscribed only on the main terminal.
                    subscriptions.Push(PluginContext.Notifications.BeforeProceedOrderPayment.Subscribe(BeforeProceedOrderPayment));
                    subscriptions.Push(PluginContext.Notifications.BeforePaymentAdded.Subscribe(BeforePaymentAdded));
                    // Cheque refunds and cancellations of room payments are handed back to the hotel.
                    subscriptions.Push(PluginContext.Operations.RegisterChequeTaskProcessor(new ChequeTaskProcessor()));

                    if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
                    {
                        subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(OrderStorned));
                    }
                }

                // Reading these properties here also fills their caches.
                _validPaymentsTypeIds = use_fz54
                    ? new Guid?[] { CreditPaymentType?.Id, DepositPaymentType?.Id }
                    : new Guid?[] { PaymentType?.Id, PaymentType2?.Id };

                _logger.Info($"CreditPaymentType {CreditPaymentType?.Name}");
                _logger.Info($"DepositPaymentType {DepositPaymentType?.Name}");

                subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
                subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(OrderSplittedByCashRegisters));
                subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));

                // Both buttons open AddGuest for the order on the current screen.
                subscriptions.Push(PluginContext.Operations.AddButtonToPaymentScreen("Добавить гостя", false, true, (x) => AddGuest(x.Item1), icon));
                subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("Добавить гостя", (x) => AddGuest(x.Item1), icon));

                // Background consumer of CreateOrderExternalData; GetConsumingEnumerable blocks
                // until an item is available, so this task waits rather than spins.
                Task.Run(() =>
                {
                    foreach (var d in CreateOrderExternalData.GetConsumingEnumerable())
                    {
                        try
                        {
                            // An order open on the current screen is left alone: the item is
                            // re-queued after one second, so it keeps coming back until the
                            // cashier leaves that order.
                            if (!((CurrentScreen as IScreenWithOrder)?.Order?.Id == d.OrderId))
                            {
                                var order = PluginContext.Operations.GetOrderById(d.OrderId);
                                // Closed or deleted orders are dropped from the queue without
                                // changes.
                                if (order.CloseTime != null || order.Status == OrderStatus.Deleted)
                                {
                                    continue;
                                }

                                // The terminal id is written once; an existing
                                // "createOrderTerminal" entry is kept as it is.
                                var createOrderTerminal = order.TryGetOrderExternalDataByKey("createOrderTerminal");
                                if (createOrderTerminal == null)
                                {
                                    // Records the order's LastChangedTerminalId under
                                    // "createOrderTerminal".
                                    TryAddExternalData(order, "createOrderTerminal", new ExternalDataItem(order.LastChangedTerminalId.ToString(), true), PluginContext.Operations);
                                }
                            }
                            else
                            {
                                Thread.Sleep(1000);
                                CreateOrderExternalData.Add(d);
                            }
                        }
                        catch (EntityAlreadyInUseException)
                        {
                            // TryAddExternalData rethrows this exception after its own wait, and
                            // the item goes back on the queue for another pass.
                            Thread.Sleep(1000);
                            CreateOrderExternalData.Add(d);
                        }
                        catch (Exception ex)
                        {
                            // Any other error is logged and the item is not retried.
                            _logger.Error($"Error while updating order external data", ex);
                        }
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error($"Error in plugin initialization", e);
            }
        }

        /// <summary>
        /// Path markup passed as the icon argument of both buttons the constructor adds.
        /// </summary>
        public string icon = "M30.705 0C22.5615 0 14.7516 3.23498 8.99329 8.99329C3.23498 14.7516 0 22.5615 0 30.705V144H113.295C117.327 144 121.32 143.206 125.045 141.663C128.771 140.12 132.155 137.858 135.007 135.007C137.858 132.155 140.12 128.771 141.663 125.045C143.206 121.32 144 117.327 144 113.295V0H30.705ZM30.9 44.31C28.2092 44.31 25.5788 43.5121 23.3415 42.0171C21.1041 40.5222 19.3604 38.3974 18.3306 35.9114C17.3009 33.4254 17.0315 30.6899 17.5564 28.0508C18.0814 25.4117 19.3771 22.9875 21.2798 21.0848C23.1825 19.1821 25.6067 17.8864 28.2458 17.3614C30.8849 16.8365 33.6204 17.1059 36.1064 18.1356C38.5924 19.1653 40.7172 20.9091 42.2121 23.1465C43.7071 25.3838 44.505 28.0142 44.505 30.705C44.505 34.3133 43.0716 37.7738 40.5202 40.3252C37.9688 42.8766 34.5083 44.31 30.9 44.31V44.31ZM72.195 126.9C69.5042 126.9 66.8738 126.102 64.6365 124.607C62.3991 123.112 60.6553 120.987 59.6256 118.501C58.5959 116.015 58.3265 113.28 58.8514 110.641C59.3764 108.002 60.6721 105.578 62.5748 103.675C64.4775 101.772 66.9017 100.476 69.5408 99.9514C72.1799 99.4265 74.9154 99.6959 77.4014 100.726C79.8874 101.755 82.0122 103.499 83.5071 105.736C85.0021 107.974 85.8 110.604 85.8 113.295C85.8 116.903 84.3666 120.364 81.8152 122.915C79.2638 125.467 75.8033 126.9 72.195 126.9ZM72.195 85.605C69.5042 85.605 66.8738 84.8071 64.6365 83.3121C62.3991 81.8172 60.6553 79.6924 59.6256 77.2064C58.5959 74.7204 58.3265 71.9849 58.8514 69.3458C59.3764 66.7067 60.6721 64.2825 62.5748 62.3798C64.4775 60.4771 66.9017 59.1814 69.5408 58.6564C72.1799 58.1315 74.9154 58.4009 77.4014 59.4306C79.8874 60.4603 82.0122 62.2041 83.5071 64.4415C85.0021 66.6788 85.8 69.3092 85.8 72C85.8 75.6083 84.3666 79.0688 81.8152 81.6202C79.2638 84.1716 75.8033 85.605 72.195 85.605V85.605ZM72.195 44.31C69.5042 44.31 66.8738 43.5121 64.6365 42.0171C62.3991 40.5222 60.6553 38.3974 59.6256 35.9114C58.5959 33.4254 58.3265 30.6899 58.8514 28.0508C59.3764 25.4117 60.6721 22.9875 62.5748 21.0848C64.4775 19.1821 66.9017 17.8864 69.5408 17.3614C72.1799 16.8365 74.9154 17.1059 77.4014 18.1356C79.8874 19.1653 82.0122 20.9091 83.5071 23.1465C85.0021 25.3838 85.8 28.0142 85.8 30.705C85.8 32.4916 85.4481 34.2608 84.7644 35.9114C84.0807 37.562 83.0785 39.0618 81.8152 40.3252C80.5518 41.5885 79.052 42.5907 77.4014 43.2744C75.7508 43.9581 73.9816 44.31 72.195 44.31V44.31ZM113.49 126.9C110.799 126.9 108.169 126.102 105.931 124.607C103.694 123.112 101.95 120.987 100.921 118.501C99.8909 116.015 99.6215 113.28 100.146 110.641C100.671 108.002 101.967 105.578 103.87 103.675C105.773 101.772 108.197 100.476 110.836 99.9514C113.475 99.4265 116.21 99.6959 118.696 100.726C121.182 101.755 123.307 103.499 124.802 105.736C126.297 107.974 127.095 110.604 127.095 113.295C127.095 116.903 125.662 120.364 123.11 122.915C120.559 125.467 117.098 126.9 113.49 126.9ZM113.49 44.31C110.799 44.31 108.169 43.5121 105.931 42.0171C103.694 40.5222 101.95 38.3974 100.921 35.9114C99.8909 33.4254 99.6215 30.6899 100.146 28.0508C100.671 25.4117 101.967 22.9875 103.87 21.0848C105.773 19.1821 108.197 17.8864 110.836 17.3614C113.475 16.8365 116.21 17.1059 118.696 18.1356C121.182 19.1653 123.307 20.9091 124.802 23.1465C126.297 25.3838 127.095 28.0142 127.095 30.705C127.095 32.4916 126.743 34.2608 126.059 35.9114C125.376 37.562 124.374 39.0618 123.11 40.3252C121.847 41.5885 120.347 42.5907 118.696 43.2744C117.046 43.9581 115.277 44.31 113.49 44.31V44.31Z";


        /// <summary>
        /// Adds one external data entry, fetching a fresh copy of the order on each attempt.
        /// EntityModifiedException is retried up to five times with 100 ms pauses;
        /// EntityAlreadyInUseException is rethrown after a one-second wait so the caller can
        /// requeue; any other error is logged and ends the loop.
        /// </summary>
        private void TryAddExternalData(IOrder order, string key, ExternalDataItem extrnalData, IOperationService os)
        {
            int maxRetries = 5;
            bool exitFromLoop = false;
            
            do
            {
                try
                {
                    os.AddOrderExternalData(key, extrnalData, os.GetOrderById(order.Id), CredentialsHelper.GetCredentials(os));
                    exitFromLoop = true;
                }
                catch (EntityModifiedException em)
                {
                    var storedData = os.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(order.Id), key);
                    _logger.InfoOrder($"AddOrderExternalData: {JsonConvert.SerializeObject(storedData)}", order);

                    if (storedData == extrnalData.Value)
                    {
                        _logger.InfoOrder($"External datas are equal", order);
                        exitFromLoop = true;
                    }
                    else
                    {
                        maxRetries--;

                        // Example: maxRetries starts at 5, so the fifth failing attempt ends the
                        // loop with an error log instead of another pause.
                        if (maxRetries <= 0)
                        {
                            _logger.ErrorOrder($"Failed to add external data", order, em);
                            exitFromLoop = true;
                        }
                        else
                        {
                            _logger.InfoOrder($"Add external data failed (Revision: {order.Revision}). Tries remain {maxRetries}/{5}", order);
                            Thread.Sleep(100);
                        }
                    }
                }
                catch (EntityAlreadyInUseException)
                {
                    Thread.Sleep(1000);
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.ErrorOrder($"Error adding external data", order, ex);
                    exitFromLoop = true;
                }
            } while (!exitFromLoop);
        }

        /// <summary>
        /// Queue item naming an order; the consumer loop reads only OrderId.
        /// </summary>
        public class ExternalDataDto
        {
            public Guid OrderId { get; set; }
            public Guid TerminalId { get; set; }
        }
        /// <summary>
        /// Shared queue drained by the background task the constructor starts.
        /// </summary>
        public static BlockingCollection<ExternalDataDto> CreateOrderExternalData = new BlockingCollection<ExternalDataDto>();

        /// <summary>
        /// When the host splits an order by cash register, the guest choice stored for the original
        /// order is copied to every new order id, each with its own point-of-sale name, and the
        /// original entry is removed. Orders with no stored data are ignored.
        /// </summary>
        private void OrderSplittedByCashRegisters((IOrder originalOrder, Guid[] orderIds, IUser user) tuple)
        {
            var d = Storage.GetData(tuple.Item1.Id);
            if (d != null)
            {
                Storage.RemoveData(tuple.Item1.Id);
                foreach (var order in tuple.Item2)
                {
                    var posName = GetPosName(order);
                    Storage.AddData(new HotelData()
                    {
                        orderId = order,
                        Selected = d.Selected,
                        data = d.data,
                        Card = d.Card,
                        PosName = posName
                    });
                }
                // Saved once, after all copies are added.
                Storage.Save();
            }
        }

        /// <summary>
        /// Name of the point of sale the order would be split to before payment, looked up only for
        /// orders in New or Bill status; other statuses and any error give null.
        /// </summary>
        public static string GetPosName(Guid order)
        {
            try
            {
                if (!(PluginContext.Operations.GetOrderById(order).Status == OrderStatus.New || PluginContext.Operations.GetOrderById(order).Status == OrderStatus.Bill))
                {
                    return null;
                }

                return PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(order)).PointOfSale?.Name;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error on get POS name", order, e);
            }

            return null;
        }

        /// <summary>
        /// Opens the guest screens for an order. If Storage already holds data for it, MemberScreen
        /// shows that data; otherwise ChooseButton searches, and on success the found guests are
        /// stored with the first one selected before MemberScreen opens. Both paths run
        /// synchronously on the UI dispatcher, so the button handler waits until the dialogs close.
        /// </summary>
        private void AddGuest(IOrder order)
        {
            var d = Storage.GetData(order.Id);

            if (d != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var window = new MemberScreen(d);
                    window.ShowDialog();
                });

                return;
            }

            Application.Current.Dispatcher.Invoke(() =>
            {
                var window = new ChooseButton();
                window.ShowDialog();

                if (window.State == StateType.ClientFound)
                {
                    var g = window.guests;
                    if (g != null && g.Count > 0)
                    {
                        var data = new HotelData()
                        {
                            orderId = order.Id,
                            data = g,
                        };

                        Storage.AddData(data);
                        // The first found guest is preselected.
                        Storage.SelectGuest(order.Id, g.First());
                        Storage.Save();

                        var memberScreen = new MemberScreen(data);
                        memberScreen.ShowDialog();
                    }
                }
            });
        }

        /// <summary>
        /// Sends each given payment to the hotel as its own transaction and keeps the returned
        /// transaction ids in the order's Storage entry; OnNext cancels those ids if the order is
        /// later deleted.
        /// </summary>
        private void ProcessPaymentsForOrder(Guid orderId, IEnumerable<IPaymentItem> processedPayments)
        {
            try
            {
                //получаем необходимую информацию
                _logger.InfoOrder($"ProcessPaymentsForOrder", orderId);

                var order = PluginContext.Operations.TryGetOrderById(orderId);
                var d = Storage.GetData(orderId);

                var tids = new List<string>();

                // Change given back, meaning payments above the order total. Example: payments of
                // 1200 on a ResultSum of 1000 give a charge of 200.
                var charge = order.Payments.Sum(a => a.Sum) - order.ResultSum;
                _logger.InfoOrder($"Charge {charge}", order);

                // Runs when there is no entry yet or the stored id count differs from the number
                // of payments; once as many ids as payments are stored, a repeated Closed event
                // sends nothing.
                if ((d != null && (d.tids == null || d.tids.Count != processedPayments.Count())) || d == null)
                {
                    // The new entry is saved before any request is sent.
                    if (d == null)
                    {
                        _logger.InfoOrder($"Сохраняем информацию о заказе", order);

                        d = new HotelData()
                        {
                            orderId = order.Id,
                            tids = tids,
                        };

                        Storage.AddData(d);
                        Storage.Save();
                    }

                    //если нашлись автоматические оплаты
                    foreach (var processedPayment in processedPayments)
                    {
                        _logger.InfoOrder($"PaymentType name {processedPayment.Type.Name}", order);
                        decimal sum = processedPayment.Sum;
                        // Change is subtracted only from a cash payment: a cash payment of 1200
                        // with a charge of 200 is reported as 1000.
                        if (processedPayment.Type.Kind == PaymentTypeKind.Cash)
                        {
                            sum -= charge;
                        }

                        // Guest and room stay come from the selected guest when there is one; an
                        // entry created just above has no selection, so both stay null.
                        var req = new PaymentRequest()
                        {
                            guestId = d?.Selected?.id,
                            paymentMethod = processedPayment.Type.Kind == PaymentTypeKind.Cash ? "Cash" : "Card",
                            roomStayId = d?.Selected?.roomStays?.FirstOrDefault()?.id,
                            services = TravelinePaymentProcessor.GetServices(sum, order),
                        };

                        // Each returned transaction id is collected in order of the payments.
                        var p = Ixvinex.Payment(req);
                        tids.Add(p.transactionId);
                    }

                    d.tids = tids;

                    Storage.Save();
                }
            }
            catch (Exception e)
            {
                _logger.ErrorOrder($"Error processing payments for order", orderId, e);
            }
        }

        /// <summary>
        /// Cancels the hotel transaction of a past order, using the id stored under "CashlessTD".
        /// An order paid with the credit or deposit type but lacking that entry raises
        /// PaymentActionFailedException. An order with neither the entry nor those payments returns
        /// quietly. Orders cancelled here are recorded in stornedOrders and skipped on later calls.
        /// </summary>
        internal static void ReturnPastOrder(Guid orderId)
        {
            _logger.InfoOrder($"ReturnPastOrder", orderId);

            if (stornedOrders.Contains(orderId))
            {
                return;
            }

            var order = PluginContext.Operations.GetPastOrder(orderId);
            var travelineExternalData = order.PublicExternalData.ContainsKey("CashlessTD") ? order.PublicExternalData["CashlessTD"] : null;

            if (travelineExternalData == null &&
                order.Payments.Any(x => x.PaymentType.Id == CreditPaymentType?.Id ||
                x.PaymentType.Id == DepositPaymentType?.Id))
            {
                // A room charge without a recorded transaction cannot be cancelled, so the return
                // is refused.
                throw new PaymentActionFailedException("ERROR");
            }

            if (travelineExternalData == null)
            {
                return;
            }

            _logger.InfoOrder($"Past order external data: {travelineExternalData}", orderId);
            // The JSON was written by SaveData and holds TransactionId and Sum.
            var d = JsonConvert.DeserializeObject<TravelineExternalData>(travelineExternalData);
            if (!Ixvinex.Cancel(d.TransactionId))
            {
                throw new PaymentActionFailedException("Не удалось провести возврат");
            }

            stornedOrders.Add(orderId);
        }

        /// <summary>
        /// On the main terminal, a storno of an order with a credit or deposit payment cancels its
        /// hotel transaction through CancelAndReturn.
        /// </summary>
        private void OrderStorned((IOrder order, Guid terminalId, IUser user) tuple)
        {
            _logger.InfoOrder($"OrderStorned", tuple.order);

            if (tuple.order.Payments.Any(p => p.Type.Id == CreditPaymentType?.Id))
            {
                _logger.InfoOrder("Возврат оплат", tuple.order);

                //отменяем и возвращаем оплаты
                CancelAndReturn(tuple.order);
            }

            else if (tuple.order.Payments.Any(p => p.Type.Id == DepositPaymentType?.Id))
            {
                _logger.InfoOrder("Возврат оплат", tuple.order);

                //отменяем и возвращаем оплаты
                CancelAndReturn(tuple.order);
            }
        }

        /// <summary>
        /// Cancels the transaction whose id GetTId reads from the order's external data. Orders
        /// with no credit or deposit payment return at once. A false result from the cancel call,
        /// and every other error, surface as PaymentActionFailedException after logging, so callers
        /// handle one exception type.
        /// </summary>
        public static void CancelAndReturn(IOrder order)
        {
            _logger.InfoOrder($"CancelAndReturn", order);
            try
            {
                if (!order.Payments.Any(p => p.Type.Id == CreditPaymentType?.Id || p.Type.Id == DepositPaymentType?.Id))
                {
                    return;
                }

                if (!Ixvinex.Cancel(GetTId(order)))
                {
                    // A refused cancellation from the hotel becomes a failure the caller must
                    // handle.
                    throw new PaymentActionFailedException("Не удалось провести возврат");
                }
            }
            catch (PaymentActionFailedException e)
            {
                _logger.ErrorOrder($"Payment action failed on cancel and return", order, e);
                throw;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder($"Error on cancel and return", order, e);
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Reads TransactionId from the "CashlessTD" entry among all of the order's external data;
        /// on any failure it logs and returns null.
        /// </summary>
        private static string GetTId(IOrder order)
        {
            _logger.InfoOrder($"GetTId", order);
            _logger.InfoOrder("Возврат оплат", order);
            try
            {
                var externalData = order.GetOrderAllExternalData(true);
                var travelineExternalDataSerialized = externalData["CashlessTD"];

                if (travelineExternalDataSerialized == null)
                {
                    throw new PaymentActionFailedException("ERROR");
                }

                var travelineExternalData = JsonConvert.DeserializeObject<TravelineExternalData>(travelineExternalDataSerialized);
                return travelineExternalData.TransactionId;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder($"Error on get transaction id", order, e);
            }

            return null;
        }

        /// <summary>
        /// Runs before a payment is added in notification mode, and lets other payment types pass
        /// untouched. For credit or deposit payments, it loads the hotel guests for the payment's
        /// room and has the cashier pick one. It then replaces the order's Storage entry with all
        /// room guests and the picked guest selected. Every failure is logged, shown as a warning
        /// and rethrown to the host as OperationCanceledException.
        /// </summary>
        private void BeforePaymentAdded((IPaymentItem PaymentItem, IOrder Order, IViewManager ViewManager) tuple)
        {
            _logger.InfoOrder($"BeforePaymentAdded", tuple.Order);

            try
            {
                //Выходим если оплата не безналичной или кредитной картой
                if (tuple.PaymentItem.Type.Id != CreditPaymentType?.Id &&
                    tuple.PaymentItem.Type.Id != DepositPaymentType?.Id)
                {
                    return;
                }

                var d = Storage.GetData(tuple.Order.Id);
                // The additional data is read as CreditPaymentItemAdditionalData, and the name of
                // its counteragent user serves as the room number.
                var roomNumber = PluginContext.Operations.GetUserById((tuple.PaymentItem.AdditionalData as CreditPaymentItemAdditionalData).CounteragentUserId)?.Name;

                var allGuests = Ixvinex.GetGuests(roomNumber);
                var guests = allGuests;

                // An empty room means nobody is checked in, and the payment is refused.
                if (!guests.Any())
                {
                    throw new OperationCanceledException("Операция недоступна – гость еще не заселен");
                }

                _logger.InfoOrder($"GetCurrentBookingInfo", tuple.Order);
                // From here on, guests holds only the picked guest.
                guests = GetCurrentBookingInfo(tuple.ViewManager, roomNumber, guests);

                var posName = GetPosName(tuple.Order.Id);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Any earlier entry is dropped, so a new room or guest choice fully replaces
                    // it; data keeps every guest in the room while Selected is the picked one.
                    if (d != null)
                    {
                        Storage.RemoveData(tuple.Order.Id);
                        d = null;
                    }

                    d = new HotelData()
                    {
                        orderId = tuple.Order.Id,
                        data = allGuests,
                        Selected = guests.First(),
                        PosName = posName
                    };

                    Storage.AddData(d);
                    Storage.SelectGuest(tuple.Order.Id, guests.First());
                    Storage.Save();
                });

                if (d == null)
                {
                    throw new OperationCanceledException("Операция недоступна – гость еще не заселен");
                }
            }
            catch (WebException e)
            {
                // Network failures get their own message about the internet connection.
                _logger.ErrorOrder($"Web exception on before payment added", tuple.Order, e);
                PluginContext.Operations.AddWarningMessage("Операция недоступна – проверьте интернет соединение", "TraveLinePLugin");
                throw new OperationCanceledException("Операция недоступна – проверьте интернет соединение");
            }
            catch (Exception e)
            {
                _logger.ErrorOrder($"Error on before payment added", tuple.Order, e);
                PluginContext.Operations.AddWarningMessage(e.Message, "TraveLinePLugin");
                throw new OperationCanceledException(e.Message);
            }
        }

        /// <summary>
        /// Shows the Reservation dialog, listing the room's guests as "first last middle" names,
        /// and returns the guests whose id matches the chosen GuestId. Closing without a choice
        /// throws TravelineCancelException inside the dispatcher call; Dispatcher.Invoke passes it
        /// back here, where it becomes OperationCanceledException.
        /// </summary>
        private List<Guest> GetCurrentBookingInfo(IViewManager vm, string roomNumber, List<Guest> guests)
        {
            try
            {
                Reservation window = null;
                var viewModel = new ReservationViewModel(roomNumber, guests.ConvertAll(g => new ReservationItem { Name = $"{g.firstName} {g.lastName} {g.middleName}", Id = g.id }));

                Application.Current.Dispatcher.Invoke(() =>
                {
                    window = new Reservation(vm, viewModel);
                    window.ShowDialog();

                    if (String.IsNullOrEmpty(window.GuestId))
                    {
                        throw new TravelineCancelException("Выбор гостя отменён пользователем.");
                    }
                });

                return guests.Where(g => g.id == window.GuestId).ToList();
            }
            catch (TravelineCancelException e)
            {
                _logger.Error($"Guest selection cancelled by user", e);
                throw new OperationCanceledException(e.Message);
            }
            catch (Exception e)
            {
                _logger.Error($"Error on get current booking info", e);
                throw;
            }
        }

        /// <summary>
        /// Charges the order's credit and deposit payments to the hotel just before payment
        /// proceeds, then records the transaction in the order's external data. Orders without
        /// those payments return at once. Whether to charge at this point depends on the
        /// fiscal-cheque setting, fast-food mode and CurrentScreen. Errors reach the host as
        /// OperationCanceledException.
        /// </summary>
        private void BeforeProceedOrderPayment((IOrder order, IViewManager vm, IOperationService os) tuple)
        {
            var terminalPointsOfSale = PluginContext.Operations.GetHostTerminalPointsOfSale();

            _logger.InfoOrder($"BeforeProceedOrderPayment {tuple.order.Status}", tuple.order);

            //Выходим если оплата не безналичной или кредитной картой
            if (!tuple.order.Payments.Any(p => p.Type.Id == CreditPaymentType?.Id ||
                p.Type.Id == DepositPaymentType?.Id))
            {
                return;
            }

            try
            {
                // Section setting of the order's first table: whether a fiscal cheque is printed
                // before payment.
                var print = tuple.order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled;
                _logger.InfoOrder($"fiscalChequeBeforePaymentEnabled = {print}", tuple.order);

                var isFastFoodOrder = tuple.order.IsFastFoodOrder;
                var isFiscalized = tuple.order.IsFiscalizedBeforePayment;
                var isFiscalizedPayment = tuple.order.Payments.Any(p => (p.Type.Id == CreditPaymentType?.Id && (CreditPaymentType?.PrintCheque ?? false)) ||
                                                                        (p.Type.Id == DepositPaymentType?.Id && (DepositPaymentType?.PrintCheque ?? false)));
                // True when the order was not fiscalised before payment and neither room payment
                // type prints a cheque.
                var shouldntFiscalize = !isFiscalized && !isFiscalizedPayment;
                _logger.InfoOrder($"isFiscalized = {isFiscalized} isFiskalizedPayment={isFiscalizedPayment} shouldntFicalized {shouldntFiscalize}", tuple.order);
                var currentScreen = CurrentScreen;
                // Fast-food orders qualify on the edit or pay screen when cheque printing before
                // payment is off, or when it is on and the order is already fiscalised.
                var canPayFastFoodOrder = (print & isFiscalized || !print) & isFastFoodOrder &&
                                          (currentScreen is IOrderEditScreen || currentScreen is IOrderPayScreen);
                // Table orders with cheque printing before payment qualify only once fiscalised,
                // and only on the section schema or pay screen.
                var canPayWithFiscalization = !isFastFoodOrder & print & isFiscalized &&
                                              (currentScreen is ISectionSchemaScreen || currentScreen is IOrderPayScreen);
                var canPayWithoutFiscalization = !print && currentScreen is IOrdersByTablesScreen;
                var screenType = currentScreen.GetType();
                _logger.InfoOrder($"Screen: {screenType.Name} canPayFastFoodOrder = {canPayFastFoodOrder} canPayWithFiscalization = {canPayWithFiscalization} canPayWithoutFiscalization = {canPayWithoutFiscalization}", tuple.order);

                // Example: a table order with print on, already fiscalised, on the pay screen
                // passes through canPayWithFiscalization. The same order not yet fiscalised, paid
                // with a cheque-printing room type, is not charged here.
                if (shouldntFiscalize || canPayFastFoodOrder || canPayWithFiscalization)
                {
                    var d = Storage.GetData(tuple.order.Id);

                    // Only the room payments are summed; other payment types in the same order are
                    // not sent here.
                    decimal sum = tuple.order.Payments.Where(p => p.Type.Id == CreditPaymentType?.Id || p.Type.Id == DepositPaymentType?.Id).Sum(x => x.Sum);

                    // Any credit-type payment makes the whole request a credit request; otherwise
                    // it is a deposit request.
                    var isCreditPayment = tuple.order.Payments.Any(p => p.Type.Id == CreditPaymentType?.Id);

                    if (!isCreditPayment)
                    {
                        //Если оплата через депозит и сумма платежа больше суммы оставшейся для блокирования
                        decimal depositAmount = d.Selected.roomStays?.FirstOrDefault()?.deposit?.amount ?? 0;
                        if (sum > depositAmount)
                        {
                            PluginContext.Operations.AddWarningMessage($"Не удалось провести оплату, сумма депозита({depositAmount:0.00}) меньше оплачиваемой суммы заказа", "TraveLinePLugin");
                            throw new OperationCanceledException($"Не удалось провести оплату, сумма депозита({depositAmount:0.00}) меньше оплачиваемой суммы заказа");
                        }
                    }

                    // Relies on the guest selection stored by BeforePaymentAdded; guest and room
                    // stay both come from it.
                    var req = new PaymentRequest()
                    {
                        guestId = d.Selected.id,
                        paymentMethod = isCreditPayment ? "Credit" : "Deposit",
                        roomStayId = d.Selected.roomStays?.FirstOrDefault()?.id,
                        services = GetServices(sum, tuple.order),
                        receipt = new Receipt() { PaymentMethodAttributeType = PaymentMethodType.Credit },
                    };

                    var p = Ixvinex.Payment(req);

                    if (p == null)
                    {
                        PluginContext.Operations.AddWarningMessage($"Не удалось провести оплату", "TraveLinePLugin");
                        throw new OperationCanceledException("Не удалось провести оплату");
                    }

                    // Transaction id and sum go into "CashlessTD", where CancelAndReturn and
                    // ReturnPastOrder look for them.
                    SaveData(tuple.order, tuple.os, sum, p.transactionId);
                }
            }
            catch (PaymentActionFailedException e)
            {
                _logger.ErrorOrder($"Payment action failed on proceed order payment", tuple.order, e);
                throw new OperationCanceledException(e.Message);
            }
            catch (Exception e)
            {
                _logger.ErrorOrder($"Error on proceed order payment", tuple.order, e);
                throw new OperationCanceledException(e.Message);
            }
        }

        /// <summary>
        /// Splits sum across the order's non-deleted product items in proportion to each item's
        /// ResultSum. Each share is rounded to cents, and the rounding remainder is added to the
        /// last item. Example: a sum of 100 over a total of 300 with three items of 100 gives
        /// shares of 33.33, leaves 0.01, and the last share becomes 33.34.
        /// </summary>
        public static List<Service> GetServices(decimal sum, IOrder order)
        {
            var total = order.ResultSum;
            // Ratio of the paid sum to the order total, not a percentage; a ResultSum of zero
            // makes decimal division throw DivideByZeroException.
            decimal multiplierForLine = sum / total;
            var result = new List<Service>();

            foreach (var item in order.Items.OfType<IOrderProductItem>().Where(a => !a.Deleted))
            {
                // Running remainder: whatever is left after subtracting each rounded share.
                decimal partOfSum = Math.Round(item.ResultSum * multiplierForLine, 2);
                sum -= partOfSum;

                result.Add(new Service()
                {
                    name = item.Product.Name,
                    payment = new Payment() { amount = partOfSum },
                    serviceKind = "service",
                    total = new Amount() { amount = item.ResultSum },
                    vat = Math.Round(item.ResultSum * item.TaxPercent.GetValueOrDefault() / (item.TaxPercent.GetValueOrDefault() + 100), 2),
                    vatKind = GetVat(item.TaxPercent)
                });
            }

            // The remainder can be negative when shares round up; with no product items nothing is
            // adjusted.
            if (sum != 0 && result.Count > 0)
            {
                result.LastOrDefault().payment.amount += sum;
                result.LastOrDefault().payment.amount = Math.Round(result.LastOrDefault().payment.amount, 2);
            }

            return result;
        }

        /// <summary>
        /// Maps a tax rate to a VAT kind name. Null gives "None". The listed cases match by decimal
        /// value, so 20.00 still gives "Vat20". Any other rate has its value appended as formatted,
        /// so 18 gives "Vat18".
        /// </summary>
        private static string GetVat(decimal? taxPercent)
        {
            if (taxPercent == null)
            {
                return "None";
            }

            switch (taxPercent.Value)
            {
                case 0: return "Vat0";
                case 5: return "Vat5";
                case 7: return "Vat7";
                case 10: return "Vat10";
                case 20: return "Vat20";
                default: return "Vat" + taxPercent.Value;
            }
        }

        /// <summary>
        /// Serialises the transaction id and charged sum as JSON and adds them under "CashlessTD"
        /// to a freshly fetched copy of the order.
        /// </summary>
        private static void SaveData(IOrder order, IOperationService os, decimal sum, string transactionId)
        {
            var externalData = JsonConvert.SerializeObject(new TravelineExternalData()
            {
                TransactionId = transactionId,
                Sum = sum,
            });

            _logger.InfoOrder($"AddOrderExternalData: {externalData}", order);
            os.AddOrderExternalData("CashlessTD", new ExternalDataItem(externalData, true), PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials(os));
        }

        /// <summary>
        /// Last screen reported by the host; the payment check and the background loop use it to
        /// tell which order is open.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        /// <summary>
        /// Stores the screen for other handlers; the dispatcher call itself only logs Show or Hide.
        /// </summary>
        public void OnNext(IScreen screen)
        {
            CurrentScreen = screen;
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (screen is IOrderEditScreen)
                    {
                        _logger.Info("Show");
                    }
                    else
                    {
                        _logger.Info("Hide");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.Error("Error on screen changed", e);
            }
        }

        //Следим за любыми изменениями чеков
        public void OnNext(EntityChangedEventArgs<IOrder> args)
        {
            // Handles order updates. For a deleted order, each transaction id stored by
            // ProcessPaymentsForOrder is cancelled and the list is emptied. For a closed order on
            // the main terminal, payments outside _validPaymentsTypeIds are sent to the hotel.
            try
            {
                if (args.EventType == EntityEventType.Updated)
                {
                    var order = args.Entity;
                    var d = Storage.GetData(order.Id);

                    if (args.Entity.Status == OrderStatus.Deleted)
                    {
                        if (d?.tids != null)
                        {
                            foreach (var tid in d.tids)
                            {
                                Ixvinex.Cancel(tid);
                            }

                            d.tids = new List<string>();
                            Storage.Save();
                        }
                    }

                    //Добавляем данные только в том случае если в заказе появилась атоплатеж (принадлежит себе и появился в результате закрытия заказа)
                    else if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal && args.Entity.Status == OrderStatus.Closed)
                    {
                        if (order.Status == OrderStatus.Deleted)
                        {
                            return;
                        }

                        // Payments whose type is not one of the plugin's own types in the current
                        // mode.
                        var otherPayments = order.Payments.Where(p => !_validPaymentsTypeIds.Contains(p.Type.Id));

                        if (!otherPayments.Any())
                        {
                            return;
                        }

                        _logger.InfoOrder("Попали сюда потому что есть оплата другой валютой", args.Entity);

                        ProcessPaymentsForOrder(args.Entity.Id, otherPayments);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on order changed", e);
            }
        }

        public void OnError(Exception error)
        {
            _logger.Error("Order observer error", error);
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// Writes all settings to the log, showing the API key only as set or empty through
        /// MaskSecret.
        /// </summary>
        private static void LogSettings()
        {
            try
            {
                _logger.Info(
                    $"Current settings: server = {Settings.Default.server}, api_key = {MaskSecret(Settings.Default.api_key)}, " +
                    $"{nameof(Settings.Default.X)} = {Settings.Default.X}, " + $"{nameof(Settings.Default.Y)} = {Settings.Default.Y}, " +
                    $"service_provider_id = {Settings.Default.service_provider_id}, currency = {Settings.Default.currency}, " +
                    $"fz_54 = {Settings.Default.fz_54}, credit_payment_key = {Settings.Default.credit_payment_key}, " +
                    $"window_width_percent = {Settings.Default.window_width_percent}, " + $"window_height_percent = {Settings.Default.window_height_percent}, " +
                    $"font_size = {Settings.Default.font_size}, " + $"deposit_payment_key = {Settings.Default.deposit_payment_key}");
            }
            catch (Exception e)
            {
                _logger.Error("Error on log settings", e);
            }
        }

        /// <summary>
        /// Never returns the value itself, only "&lt;empty&gt;" or "&lt;set&gt;".
        /// </summary>
        internal static string MaskSecret(string value)
        {
            return string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
        }

        /// <summary>
        /// When the host has no WPF Application, starts one on a new thread that runs until an
        /// explicit shutdown. The constructor blocks until its Startup event fires, so
        /// Application.Current is ready for the dispatcher calls. The Startup handler removes
        /// itself after signalling once.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
            {
                return;
            }

            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var thread = new Thread(() =>
                {
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });

                // WPF windows require a single-threaded apartment thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                uiThreadStartedSignal.WaitOne();
            }
        }

        private static void ShutdownUiDispatcher()
        {
            // Queues the shutdown at normal priority and returns without waiting for it.
            Application.Current.Dispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Normal);
        }

    }
}
