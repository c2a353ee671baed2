/*
 * Implements the host's payment processor that charges an order to a hotel guest on credit.
 * CollectData reuses the guest data kept in Windows.Storage for the order or lets the cashier pick
 * a guest and stores it; Pay reads that entry, spreads the sum over the product lines with
 * GetServices and sends it through Ixvinex.Payment with paymentMethod Credit, keeping the
 * transaction id as rollback data for ReturnPayment. Unlike the deposit processor, a line's share
 * here leaves out its modifiers. Errors reach the host as PaymentActionFailedException after
 * logging.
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
    sealed class TravelineCreditPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        static readonly PluginLogger _logger = new PluginLogger("TravelineCreditPaymentProcessor");
        private const string paymentSystemKey = "IxviNex Credit";

        private const string paymentSystemName = "IxviNex Credit";


        /// <summary>
        /// A null lease means the remoting proxy for this MarshalByRefObject never times out.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public string PaymentSystemKey => paymentSystemKey;

        public string PaymentSystemName => paymentSystemName;

        /// <summary>
        /// Returns at once when Storage already holds an entry for orderId, so later payments on
        /// that order reuse that entry instead of asking again.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            Windows.HotelData data;
            try
            {
                data = Windows.Storage.GetData(orderId);

                if (data == null)
                {
                    // Invoke is synchronous on the UI thread, so the assignment to data inside the
                    // lambda is done before the check below.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var window = new ChooseButton();
                        window.ShowDialog();

                        // Any outcome other than ClientFound with a non-empty guest list leaves
                        // data null and ends in the failure below.
                        if (window.State == StateType.ClientFound)
                        {
                            var guests = window.guests;

                            if (guests != null && guests.Count > 0)
                            {
                                data = new Windows.HotelData { orderId = orderId, data = guests };

                                // Saved before MemberScreen is shown, and that screen works on the
                                // same HotelData object.
                                Windows.Storage.AddData(data);

                                var memberScreen = new MemberScreen(data);
                                memberScreen.ShowDialog();
                            }
                        }
                    });

                    if (data == null)
                    {
                        throw new PaymentActionFailedException("Не выбран гость");
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                // Payment failures are logged and rethrown as they are.
                _logger.ErrorOrder("Payment action failed on collect data", orderId, ex, nameof(CollectData));
                throw;
            }
            catch (Exception ex)
            {
                // Non-payment exceptions are logged and rethrown as PaymentActionFailedException
                // with the same message.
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
                // Needs the entry CollectData stored; if it is missing, reading data.Selected
                // throws and the general catch reports it as a failed payment.
                var data = Windows.Storage.GetData(order.Id);

                // Guest id and the first room stay of the Selected guest go into the request; no
                // room stays gives a null roomStayId.
                var paymentRequest = new PaymentRequest()
                {
                    guestId = data.Selected.id,
                    paymentMethod = "Credit",
                    roomStayId = data.Selected.roomStays?.FirstOrDefault()?.id,
                    services = GetServices(sum, order),
                };

                var result = Ixvinex.Payment(paymentRequest);

                if (result == null)
                {
                    throw new PaymentActionFailedException("Не удалось провести оплату");
                }

                // The returned transaction id is the only thing ReturnPayment later sends to
                // cancel this charge.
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
        /// Same proportional split as the deposit processor but based on line ResultSum alone.
        /// Example: order ResultSum 90, sum 45, lines of 30, 30 and 30 give a multiplier of 0.5 and
        /// shares of 15.00 with no remainder; with sum 10 the multiplier is 0.1111…, shares are
        /// 3.33, and the leftover 0.01 makes the last share 3.34.
        /// </summary>
        public static List<Service> GetServices(decimal sum, IOrder order)
        {
            decimal orderSum = order.ResultSum;
            // Throws DivideByZeroException when the order ResultSum is zero.
            decimal multiplierForLine = sum / orderSum;
            List<Service> services = new List<Service>();

            var products = order.Items.OfType<IOrderProductItem>().Where(a => !a.Deleted);

            foreach(var product in products)
            {
                // Modifier sums are not added here, so a line of 100 with a 20 modifier at
                // multiplier 0.5 gets 50.00, and whatever the lines leave unassigned ends up on
                // the last line.
                decimal productSum = Math.Round((product.ResultSum) * multiplierForLine, 2);

                sum -= productSum;

                var vatPercent = product.TaxPercent;
                // VAT contained in the full line price, price × p / (p + 100): 110 at 10 percent
                // gives 10.00; a null percent yields 0.
                var productVat = Math.Round(product.ResultSum * vatPercent.GetValueOrDefault() / (vatPercent.GetValueOrDefault() + 100), 2);

                services.Add(new Service
                {
                    name = product.Product.Name,
                    payment = new Payment { amount = productSum},
                    serviceKind = "service",
                    total = new Amount { amount = product.ResultSum },
                    vat = productVat,
                    vatKind = GetVat(product.TaxPercent),
                });
            }

            // The leftover, which can be negative, is added to the last service and rounded; an
            // order with no live product lines gets an empty list.
            if (sum != 0 && services.Count > 0)
            {
                services.LastOrDefault().payment.amount += sum;
                services.LastOrDefault().payment.amount = Math.Round(services.LastOrDefault().payment.amount, 2);
            }

            return services;
        }

        /// <summary>
        /// A null percent maps to None and the five listed rates to fixed names.
        /// </summary>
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
                        // Any other rate uses the decimal's current-culture text with its scale,
                        // e.g. 18 gives Vat18 and 18.00 gives Vat18.00.
                        return $"Vat{taxPercent.Value.ToString()}";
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
            // Only the rollback data stored by Pay is sent to Ixvinex.Cancel; sum is just
            // logged.
            _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId, nameof(ReturnPayment));
            try
            {
                var transactionData = context.GetRollbackData();

                var result = Ixvinex.Cancel(context.GetRollbackData());

                if (!result)
                {
                    // False from Ixvinex.Cancel becomes a failed return.
                    throw new PaymentActionFailedException("Не удалось провести возврат");
                }
            }
            catch (PaymentActionFailedException ex)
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
            // Thrown outside any try block, so it reaches the host as NotSupportedException rather
            // than PaymentActionFailedException.
            throw new NotSupportedException();
        }

        // вызывается при бесконтактной оплате, если CanPaySilently возвращал true
        public void PaySilently(decimal sum, Data.Orders.IOrder order, Data.Payments.IPaymentItem paymentItem, Guid transactionId, Data.Organization.IPointOfSale pointOfSale,
            Data.Security.IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Also thrown unwrapped as NotSupportedException.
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
