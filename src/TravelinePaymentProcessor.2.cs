/*
 * Charges a restaurant order to a hotel guest through Ixvinex using the payment method "Deposit".
 * The guest comes from the HotelData that CollectData keeps in Storage under the order id, and the
 * credit processor reads and writes that same entry. If no entry exists, the cashier finds guests
 * in the ChooseButton and MemberScreen dialogs. Pay turns the paid sum into per-item services with
 * GetServices, counting each item's assigned modifiers in its amount. It then keeps the returned
 * transaction id as rollback data, which ReturnPayment uses to cancel the charge. CollectData, Pay
 * and ReturnPayment log every failure and report it as PaymentActionFailedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.IxteTra;
using Resto.Front.Api.IxteTra.Windows;
using Resto.Front.Api.IxteTra.Models;
using System.Windows;
using Resto.Front.Api.UI;


namespace Resto.Front.Api.IxteTra
{
    sealed class TravelinePaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {      
                
        /// <summary>
        /// A null lease keeps this MarshalByRefObject alive for as long as its app domain exists,
        /// so the host's remote reference stays valid.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// This key is distinct from the "Credit" processor's key, which lets both payment systems
        /// be registered side by side.
        /// </summary>
        private const string paymentSystemKey = "IxviNex";
        private const string paymentSystemName = "IxviNex";                      
        public string PaymentSystemKey => paymentSystemKey;
        public string PaymentSystemName => paymentSystemName;

        /// <summary>
        /// Opens the guest dialogs only when Storage has no entry for the order. If no entry exists
        /// once the dialogs close, it throws so the payment cannot go ahead.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                var data = Storage.GetData(orderId);

                if (data == null)
                {
                    // The delegate runs synchronously on the UI thread, so data, captured by the
                    // closure, holds the new entry when control returns here.
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate
                    {
                        ChooseButton window = new ChooseButton();
                        window.ShowDialog();
                        // A cancelled search, another State value or an empty guest list all leave
                        // data null and lead to the exception below.
                        if (window.State == StateType.ClientFound)
                        {
                            var guests = window.guests;
                            if (guests != null && guests.Count > 0)
                            {
                                data = new HotelData()
                                {
                                    orderId = orderId,
                                    data = guests
                                };
                                // The entry is saved before MemberScreen is shown, so Pay later
                                // reads the same HotelData object that screen was given.
                                Storage.AddData(data);
                                MemberScreen screen = new MemberScreen(data);
                                screen.ShowDialog();
                            }
                        }
                    });      
                    if (data == null)
                    {
                        throw new PaymentActionFailedException("Не выбран гость", false);
                    }
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Already the exception type the host expects, so it is logged and rethrown as is.
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                // Other exceptions are wrapped, keeping only their message, so the host sees a
                // single exception type.
                throw new PaymentActionFailedException(ex.Message, false);
            }                       
        }        

        /// <summary>
        /// Needs the Storage entry created by CollectData. A missing entry makes data.Selected
        /// throw, and that error surfaces as PaymentActionFailedException.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {            
            try
            {
                var data = Storage.GetData(order.Id);
                // Only the selected guest's first room stay is sent; a guest without room stays
                // sends a null roomStayId.
                PaymentResponse response = Ixvinex.Payment(new PaymentRequest()
                {
                    guestId = data.Selected.id,
                    paymentMethod = "Deposit",
                    roomStayId = data.Selected.roomStays?.FirstOrDefault()?.id,
                    services = GetServices(sum, order)
                });
                if (response == null)
                {
                    throw new PaymentActionFailedException("Не удалось провести оплату", false);
                }
                // The stored transaction id is the only link ReturnPayment has back to this
                // charge.
                context.SetRollbackData(response.transactionId);
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }
        }
        /// <summary>
        /// Like the credit processor's version, but an item's amount is its ResultSum plus the
        /// ResultSum of every assigned modifier. That combined amount is used for the share, the
        /// total and the vat. For an item of 100 with a modifier of 20 at 20% tax, the total is 120
        /// and vat is 120*20/120 = 20.00.
        /// </summary>
        public static List<Service> GetServices(decimal sum, IOrder order)
        {
            var orderSum = order.ResultSum;
            // coeff is the fraction of the order being paid; a zero order ResultSum throws
            // DivideByZeroException here.
            var coeff = sum / orderSum;
            List<Service> services = new List<Service>();
            foreach (var item in order.Items.OfType<IOrderProductItem>().Where(a => !a.Deleted))
            {
                // Shares are rounded to cents with banker's rounding, and subtracting each one
                // leaves the unassigned remainder in sum.
                var itemAmount = Math.Round((item.ResultSum + item.AssignedModifiers.Sum(x => x.ResultSum)) * coeff, 2);
                sum -= itemAmount;
                services.Add(new Service()
                {
                    name = item.Product.Name,
                    payment = new IxteTra.Payment() { amount = itemAmount },
                    serviceKind = "service",
                    total = new Amount() { amount = item.ResultSum + item.AssignedModifiers.Sum(x => x.ResultSum) },
                    vat = Math.Round((((item.ResultSum + item.AssignedModifiers.Sum(x => x.ResultSum)) * (item.TaxPercent ?? 0)) / ((item.TaxPercent ?? 0) + 100)), 2),
                    vatKind = GetVat(item.TaxPercent)
                });
            }
            // The leftover is added to the last service only. For example, paying 10 on three
            // items of 10 gives shares of 3.33, a remainder of 0.01, and a last share of 3.34, so
            // the shares add up to the paid sum.
            if (sum != 0 && services.Count() > 0)
            {
                services.LastOrDefault().payment.amount += sum;
                services.LastOrDefault().payment.amount = Math.Round(services.LastOrDefault().payment.amount, 2);
            }        
            return services;
        }        
        /// <summary>
        /// A null rate maps to "None", and listed rates map to fixed names. Any other rate is built
        /// as "Vat" plus the number, so 18 gives "Vat18", and a fractional rate uses the current
        /// culture's decimal separator.
        /// </summary>
        private static string GetVat(decimal? taxPercent)
        {
            if (taxPercent == null)
            {
                return "None";
            }
            switch (taxPercent.Value)
            {
                case 0:
                    return "Vat0";
                case 5:
                    return "Vat5";
                case 7:
                    return "Vat7";
                case 10:
                    return "Vat10";
                case 20:
                    return "Vat20";
                default:
                    return "Vat" + taxPercent.Value;
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Reads the transaction id that Pay saved and asks Ixvinex.Cancel to reverse it. A false
        /// result becomes a "return failed" exception, which is logged like any other failure.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                if (!Ixvinex.Cancel(context.GetRollbackData()))
                {
                    throw new PaymentActionFailedException("Не удалось провести возврат", false);
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message, false);
            }                    
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return false;
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        /// <summary>
        /// Silent payment is reported as unavailable, and PaySilently throws
        /// NotImplementedException.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            throw new NotImplementedException();
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotImplementedException();
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
            IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }
    }
}
