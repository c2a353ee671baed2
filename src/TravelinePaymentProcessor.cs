/*
 * Implements the host's payment processor that charges an order to a hotel guest's deposit.
 * CollectData reuses the guest data kept in Windows.Storage for the order or lets the cashier pick
 * a guest and stores it under the order id. Pay reads that entry, splits the sum over the product
 * lines with GetServices, sends the request through Ixvinex.Payment and keeps the transaction
 * id as rollback data, which ReturnPayment passes to Ixvinex.Cancel. Errors leave these methods
 * as PaymentActionFailedException after logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.IxteTra.Logger;
using System.Windows;

namespace Resto.Front.Api.IxteTra
{
    [DataContract(Name = "PaymentProcessorContext")]
    sealed class TravelinePaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        static readonly PluginLogger _logger = new PluginLogger("TravelinePaymentProcessor");

        private const string paymentSystemKey = "IxviNex";
        private const string paymentSystemName = "IxviNex";


        /// <summary>
        /// Returning null gives the remoting lease an unlimited lifetime, so the host's proxy to
        /// this MarshalByRefObject does not expire while idle.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;

        /// <summary>
        /// Guest selection happens once per order: with an entry already stored for orderId the
        /// method returns without showing any dialog.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Windows.HotelData data;
            try
            {
                data = Windows.Storage.GetData(orderId);

                if (data == null)
                {
                    // Dispatcher.Invoke runs the dialogs on the WPF UI thread and blocks until
                    // they close, so data set inside the lambda is seen by the check below.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var window = new ChooseButton();
                        window.ShowDialog();

                        // Only ClientFound with at least one guest creates an entry; any other way
                        // of closing the dialog leaves data null.
                        if (window.State == StateType.ClientFound)
                        {
                            var guests = window.guests;

                            if (guests != null && guests.Count > 0)
                            {
                                data = new Windows.HotelData { orderId = orderId, data = guests };

                                // Storing happens before MemberScreen is shown, and that screen is
                                // given the same HotelData object.
                                Windows.Storage.AddData(data);

                                var memberScreen = new MemberScreen(data);
                                memberScreen.ShowDialog();
                            }
                        }
                    });

                    // Throws with a message meaning that no guest was chosen.
                    if (data == null)
                    {
                        throw new PaymentActionFailedException("Не выбран гость");
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                // Payment failures are logged and rethrown unchanged.
                _logger.ErrorOrder("Payment action failed on collect data", orderId, ex, nameof(CollectData));
                throw;
            }
            catch (Exception ex)
            {
                // Other exceptions are logged and wrapped in PaymentActionFailedException with the
                // original message only.
                _logger.ErrorOrder("Error on collect data", orderId, ex, nameof(CollectData));
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        // реализация оплаты по выбранному типу системы оплаты
        public void Pay(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale, Data.Security.IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.InfoOrder($"Pay on sum {sum}", order, nameof(Pay));
            try
            {
                // Requires the entry from CollectData; without it data is null, reading Selected
                // throws, and the general catch reports a failed payment.
                var data = Windows.Storage.GetData(order.Id);

                // Uses the Selected guest and its first room stay, or a null roomStayId when there
                // is none; paymentMethod is Deposit here and Credit in the credit processor.
                var paymentRequest = new PaymentRequest()
                {
                    guestId = data.Selected.id,
                    paymentMethod = "Deposit",
                    roomStayId = data.Selected.roomStays?.FirstOrDefault()?.id,
                    services = GetServices(sum, order),
                };

                var result = Ixvinex.Payment(paymentRequest);

                if (result == null)
                {
                    throw new PaymentActionFailedException("Не удалось провести оплату");
                }

                // The transaction id kept here is what ReturnPayment later sends to cancel the
                // charge.
                context.SetRollbackData(result.transactionId);
            }
            catch (PaymentActionFailedException ex)
            {
                _logger.ErrorOrder("Payment action failed on pay", order, ex, nameof(Pay));
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on pay", order, ex, nameof(Pay));
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Splits sum over live product lines in proportion to each line's share of the order
        /// total, rounding to cents and putting the rounding leftover on the last line. Example:
        /// order ResultSum 300, sum 100, three lines of 100 give a multiplier of 0.3333…, shares of
        /// 33.33, a leftover of 0.01 and a last share of 33.34.
        /// </summary>
        public static List<Service> GetServices(decimal sum, IOrder order)
        {
            decimal orderSum = order.ResultSum;
            // Throws DivideByZeroException when the order ResultSum is zero.
            decimal multiplierForLine = sum / orderSum;
            List<Service> services = new List<Service>();

            // Non-product items and deleted products get no service entry.
            var products = order.Items.OfType<IOrderProductItem>().Where(a => !a.Deleted);

            foreach (var product in products)
            {
                // The share counts the line's assigned modifiers too: 100 plus a 20 modifier at
                // multiplier 0.5 gives 60.00.
                decimal productSum = Math.Round((product.ResultSum + product.AssignedModifiers.Sum(x => x.ResultSum)) * multiplierForLine, 2);

                sum -= productSum;

                var vatPercent = product.TaxPercent;
                // Tax contained in the full line price with its modifiers, price × p / (p + 100),
                // ignoring the paid share: 120 at 20 percent gives 20.00; a null percent gives 0.
                var productVat = Math.Round((product.ResultSum + product.AssignedModifiers.Sum(x => x.ResultSum)) * vatPercent.GetValueOrDefault() / (vatPercent.GetValueOrDefault() + 100), 2);

                services.Add(new Service
                {
                    name = product.Product.Name,
                    payment = new Payment { amount = productSum },
                    serviceKind = "service",
                    total = new Amount { amount = product.ResultSum + product.AssignedModifiers.Sum(x => x.ResultSum) },
                    vat = productVat,
                    vatKind = GetVat(product.TaxPercent),
                });
            }

            // The leftover, possibly negative, is added to the last service and rounded again;
            // with no product lines the list stays empty.
            if (sum != 0 && services.Count > 0)
            {
                services.LastOrDefault().payment.amount += sum;
                services.LastOrDefault().payment.amount = Math.Round(services.LastOrDefault().payment.amount, 2);
            }

            return services;
        }

        private static string GetVat(decimal? taxPercent)
        {
            if (taxPercent == null)
            {
                return "None";
            }
            else
            {
                switch (taxPercent)
                {
                    case 0:
                        return "Vat0";
                    case 5:
                        return "Vat5";
                    case 10:
                        return "Vat10";
                    case 7:
                        return "Vat7";
                    case 20:
                        return "Vat20";
                    default:
                        // Other rates use the current culture's text with the decimal's own scale,
                        // so 18 gives Vat18 and 18.00 gives Vat18.00.
                        return $"Vat{taxPercent.Value}";
                }
            }
        }

        // отмена оплаты при закрытой транзакции
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
        }

        // реализация возврата по выбранному типу системы оплаты
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Sends only the rollback data stored by Pay to Ixvinex.Cancel; sum is just logged.
            _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId, nameof(ReturnPayment));
            try
            {
                var transactionData = context.GetRollbackData();

                var result = Ixvinex.Cancel(transactionData);

                // A false result from Ixvinex.Cancel fails the return.
                if (!result)
                {
                    throw new PaymentActionFailedException("Не удалось провести возврат");
                }
            }
            catch(PaymentActionFailedException ex)
            {
                _logger.ErrorOrder("Payment action failed on return payment", orderId, ex, nameof(ReturnPayment));
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on return payment", orderId, ex, nameof(ReturnPayment));
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        // реализация действий до добавления оплаты в заказ (вызывается если PreliminaryActionAtMoneyless = true)
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
        }

        // реализация действий при редактировании безналичной оплаты до её применения к заказу (вызывается если PreliminaryActionAtMoneyless = true)
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        // отмена оплаты при отсутствии связи с сервером
        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
        }

        // вызывается при совершении бесконтактной оплаты с указанным типом
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            // Thrown outside any try block, so it reaches the host as NotSupportedException, not
            // PaymentActionFailedException.
            throw new NotSupportedException();
        }

        // вызывается при бесконтактной оплате, если CanPaySilently возвращал true
        public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
            Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        // вызывается при бесконтактном возврате
        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        // реализация действий при удалении оплаты
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
        }
    }
}
