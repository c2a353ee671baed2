/*
 * Hooks the cash register's cheque pipeline so that, before a cancellation or refund cheque is
 * run, payments made with IxteTra's credit or deposit payment types are handed back through
 * IxteTra. Only BeforeDoChequeAction has logic; every other before or after hook is empty, and
 * the ones that must return a result return null. Matching reads the static
 * IxteTra.CreditPaymentType and DepositPaymentType, by name on the cheque's card payments and by
 * id on the order's payments. A cheque for a past order goes to ReturnPastOrder with its
 * PastOrderId, while one for a current order loads that order and goes to CancelAndReturn.
 */
namespace Resto.Front.Api.IxteTra
{
    using System;
    using System.Linq;

    using Newtonsoft.Json;

    using Resto.Front.Api.Data.Device;
    using Resto.Front.Api.Data.Device.Results;
    using Resto.Front.Api.Data.Device.Tasks;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Devices;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.UI;
    using Resto.Front.Api.IxteTra.Logger;
    using Resto.Front.Api.Data.Payments;

    internal class ChequeTaskProcessor : IChequeTaskProcessor
    {
        /// <summary>
        /// One logger shared by all instances, tagged with the class name.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(ChequeTaskProcessor));
        public bool IsPrimary => true;

        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
        }

        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            try
            {
                // Every cheque task is logged here, sales included, before any filtering.
                _logger.InfoOrder("BeforeDoChequeAction", chequeTask.OrderId, nameof(BeforeDoChequeAction));
                if (chequeTask.IsCancellation || chequeTask.IsRefund)
                {
                    // At this step the cheque's card payments are matched by payment type name
                    // only; when a type is unset, ?.Name yields null and the comparison is against
                    // null.
                    if (chequeTask.CardPayments.Any(p => p.Name == IxteTra.CreditPaymentType?.Name || p.Name == IxteTra.DepositPaymentType?.Name))
                    {
                        var orderId = chequeTask.OrderId;
                        // A set PastOrderId means the cheque refers to an earlier order, so the
                        // current OrderId is not loaded and this branch always returns early.
                        if (chequeExtensions.PastOrderId != null)
                        {
                            // The whole cheque task is serialized into the log for past-order
                            // returns.
                            _logger.InfoOrder($"Cheque task data: {JsonConvert.SerializeObject(chequeTask)}", orderId, nameof(BeforeDoChequeAction));
                            var creditPayment = chequeTask.CardPayments.FirstOrDefault(p => p.Name == IxteTra.CreditPaymentType?.Name);
                            var depositPayment = chequeTask.CardPayments.FirstOrDefault(p => p.Name == IxteTra.DepositPaymentType?.Name);    

                            if (creditPayment == null && depositPayment == null)
                            {
                                return null;
                            }

                            // The cast cannot throw, since PastOrderId was checked for null above.
                            IxteTra.ReturnPastOrder((Guid)chequeExtensions.PastOrderId);
                            return null;
                        }
                        // The order is fetched fresh so its own payments, not the cheque's card
                        // list, decide the next check.
                        var order = PluginContext.Operations.GetOrderById(orderId);
                        // This second check uses payment type Ids on the order, so a cheque whose
                        // names matched still does nothing unless the order really holds one of
                        // these types.
                        if (order.Payments.Any(p => p.Type.Id == IxteTra.CreditPaymentType?.Id || p.Type.Id == IxteTra.DepositPaymentType?.Id))
                        {
                            _logger.InfoOrder("Возврат оплат", order, nameof(BeforeDoChequeAction));
                            IxteTra.CancelAndReturn(order);
                        }
                    }
                }
                return null;
            }
            catch(PaymentActionFailedException)
            {
                // This exception type is rethrown unchanged so it reaches the caller instead of
                // being swallowed below.
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is logged and swallowed; the method then returns null, the same
                // result as the normal path.
                _logger.Error($"Error on before do cheque action", ex, nameof(BeforeDoChequeAction));
                return null;
            }
        }

        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            // Correction cheques are never inspected and always get null.
            return null;
        }

        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Empty body, so sumToPayOut is left as passed in.
        /// </summary>
        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }
    }
}
