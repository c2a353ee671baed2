/*
 * Charges restaurant orders to hotel guests through Ixvinex and cancels those charges when an
 * order is storned, returned or deleted. The fz_54 setting picks the mode once, in the
 * constructor: either it registers two payment processors, or it subscribes to payment
 * notifications that act only on the configured credit and deposit payment types. Guest choices
 * per order are kept in Storage as HotelData, and the transaction id of each credit or deposit
 * charge is written to the order's external data under "CashlessTD", where the cancel paths read
 * it back. A background task drains the static CreateOrderExternalData queue to stamp open orders.
 * A WPF Application on its own STA thread lets every dialog be shown through its dispatcher.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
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
using Resto.Front.Api.IxteTra.Models;
using Resto.Front.Api.IxteTra.Properties;
using Resto.Front.Api.IxteTra.Windows;
using Resto.Front.Api.UI;
using Application = System.Windows.Application;

namespace Resto.Front.Api.IxteTra
{
  /// <summary>
  /// Plugin entry point; it also observes screen changes, which keep CurrentScreen up to date, and
  /// order changes, which drive cancellation on deletion and reporting of other payments on close.
  /// </summary>
  [PluginLicenseModuleId(21043818)]
  public class IxteTra : IFrontPlugin, IDisposable, IObserver<IScreen>, IObserver<EntityChangedEventArgs<IOrder>>
  {
    /// <summary>
    /// Read once when the type's static fields initialize, so a later change to the setting takes
    /// effect only after the plugin is reloaded.
    /// </summary>
    public static bool use_fz54 = Settings.Default.fz_54;
    /// <summary>
    /// Order ids whose past-order return already cancelled the transaction; ReturnPastOrder checks
    /// it to avoid a second cancel. It lives only in memory and is empty after a restart.
    /// </summary>
    private static List<Guid> stornedOrders = new List<Guid>();

    #region public fields

    /// <summary>
    /// Work queue for the background task started in the constructor. That task blocks on it and
    /// puts items back at the end when the order can't be stamped yet.
    /// </summary>
    public static BlockingCollection<ExternalDataDto> CreateOrderExternalData = new BlockingCollection<ExternalDataDto>();
    /// <summary>
    /// Lazily finds the first active payment type of the first processor's payment system. A null
    /// result is not cached, so each access looks it up again until one is found. Only the non-fz54
    /// branch of the constructor reads it, and only that branch creates processor.
    /// </summary>
    public static IPaymentType PaymentType
    {
      get
      {
        if (IxteTra._paymentType == null)
          IxteTra._paymentType = PluginContext.Operations.GetActivePaymentTypes(IxteTra.processor.PaymentSystemKey).FirstOrDefault<IPaymentType>();
        return IxteTra._paymentType;
      }
    }
    /// <summary>
    /// Same lazy lookup as PaymentType, but for the second processor's payment system.
    /// </summary>
    public static IPaymentType PaymentType2
    {
      get
      {
        if (IxteTra._paymentType2 == null)
          IxteTra._paymentType2 = PluginContext.Operations.GetActivePaymentTypes(IxteTra.processor2.PaymentSystemKey).FirstOrDefault<IPaymentType>();
        return IxteTra._paymentType2;
      }
    }
    /// <summary>
    /// Searches all payment types, not only active ones, for a Credit-kind type whose name equals
    /// the credit_payment_key setting. A miss returns null, which every id comparison below then
    /// never matches.
    /// </summary>
    public static IPaymentType CreditPaymentType
    {
      get
      {
        if (IxteTra._creditPaymentType == null)
          IxteTra._creditPaymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault<IPaymentType>(x => x.Kind == PaymentTypeKind.Credit && x.Name == Settings.Default.credit_payment_key);
        return IxteTra._creditPaymentType;
      }
    }
    /// <summary>
    /// Also a Credit-kind type; only the name (the deposit_payment_key setting) tells it apart from
    /// CreditPaymentType.
    /// </summary>
    public static IPaymentType DepositPaymentType
    {
      get
      {
        if (IxteTra._depositPaymentType == null)
          IxteTra._depositPaymentType = PluginContext.Operations.GetPaymentTypes().FirstOrDefault<IPaymentType>(x => x.Kind == PaymentTypeKind.Credit && x.Name == Settings.Default.deposit_payment_key);
        return IxteTra._depositPaymentType;
      }
    }
    /// <summary>
    /// Backing caches for the getters above; setting one to null makes the next access look the
    /// type up again.
    /// </summary>
    public static IPaymentType _creditPaymentType;
    public static IPaymentType _depositPaymentType;

    #endregion

    public static IPaymentType _paymentType;
    public static IPaymentType _paymentType2;

    #region private fields

    /// <summary>
    /// Every registration is pushed here, so Dispose pops and releases them in reverse order of
    /// registration.
    /// </summary>
    private readonly Stack<IDisposable> subscriptions;
    private static TravelinePaymentProcessor processor;
    private static TravelineCreditPaymentProcessor processor2;
    /// <summary>
    /// Ids of the two payment types this plugin handles in the current mode; OnNext for orders
    /// treats every other payment as one to report. An entry is null when its lookup failed.
    /// </summary>
    public Guid?[] _validPaymentsTypeIds;

    #endregion

    #region ctor

    /// <summary>
    /// Wires the plugin up. Any exception is logged and not rethrown, so a failure part-way leaves
    /// the plugin loaded with only the subscriptions pushed before it.
    /// </summary>
    public IxteTra()
    {
      try
      {
        // Must run before any handler calls Application.Current.Dispatcher.Invoke, which would
        // otherwise have no application to use.
        IxteTra.InitializeUiDispatcher();
        this.subscriptions = new Stack<IDisposable>();
        PluginContext.Log.Info(("use_fz54 " + IxteTra.use_fz54));
        // Non-fz54 mode: payments go through the registered processors, and the fz54 notifications
        // below are not subscribed.
        if (!IxteTra.use_fz54)
        {
          IxteTra.processor = new TravelinePaymentProcessor();
          IxteTra.processor2 = new TravelineCreditPaymentProcessor();
          this.subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(IxteTra.processor));
          this.subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(IxteTra.processor2));
        }
        else
        {
          // fz54 mode: the charge is made in BeforeProceedOrderPayment, and the guest is chosen in
          // BeforePaymentAdded.
          this.subscriptions.Push(PluginContext.Notifications.BeforeProceedOrderPayment.Subscribe(this.BeforeProceedOrderPayment));
          this.subscriptions.Push(PluginContext.Notifications.BeforePaymentAdded.Subscribe(this.BeforePaymentAdded));
          // Only the main terminal subscribes to storno, so other terminals never call
          // CancelAndReturn for it.
          if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            this.subscriptions.Push(PluginContext.Notifications.OrderStorned.Subscribe(this.OrderStorned));
        }
        // Reads the lazy getters of the active mode; in fz54 mode processor is null, so
        // PaymentType must not be touched there.
        this._validPaymentsTypeIds = IxteTra.use_fz54 ? new Guid?[2]
        {
          IxteTra.CreditPaymentType?.Id,
          IxteTra.DepositPaymentType?.Id
        } : new Guid?[2]
        {
          IxteTra.PaymentType?.Id,
          IxteTra.PaymentType2?.Id
        };
        PluginContext.Log.Info(("CreditPaymentType " + IxteTra.CreditPaymentType?.Name));
        PluginContext.Log.Info(("DepositPaymentType " + IxteTra.DepositPaymentType?.Name));
        this.subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(this));
        this.subscriptions.Push(PluginContext.Notifications.OrderSplittedByCashRegisters.Subscribe(this.OrderSplittedByCashRegisters));
        this.subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
        // Both buttons open the same AddGuest flow, from the payment screen and from the order
        // edit screen.
        this.subscriptions.Push(PluginContext.Operations.AddButtonToPaymentScreen("Добавить гостя", false, true, x => this.AddGuest(x.Item1), this.icon));
        this.subscriptions.Push(PluginContext.Operations.AddButtonToOrderEditScreen("Добавить гостя", x => this.AddGuest(x.Item1), this.icon));
        // Long-running consumer for CreateOrderExternalData. For an order that is still open and
        // not deleted, and that has no "createOrderTerminal" entry yet, it stores the order's
        // LastChangedTerminalId under that key.
        Task.Run(() =>
        {
          foreach (IxteTra.ExternalDataDto externalDataDto in IxteTra.CreateOrderExternalData.GetConsumingEnumerable())
          {
            try
            {
              // When the current screen has no order, the left side is null and never equals an
              // id, so the item is processed straight away.
              if ((IxteTra.CurrentScreen as IScreenWithOrder)?.Order?.Id != externalDataDto.OrderId)
              {
                IOrder orderById = PluginContext.Operations.GetOrderById(externalDataDto.OrderId);
                if (!orderById.CloseTime.HasValue && orderById.Status != OrderStatus.Deleted)
                {
                  if (orderById.TryGetOrderExternalDataByKey("createOrderTerminal") == null)
                    this.TryAddExternalData(orderById, "createOrderTerminal", new ExternalDataItem(orderById.LastChangedTerminalId.ToString(), true), PluginContext.Operations);
                }
              }
              else
              {
                // The order is open on screen, so the item is put back after a second and tried
                // again when the queue reaches it. This repeats until the order leaves the screen.
                Thread.Sleep(1000);
                IxteTra.CreateOrderExternalData.Add(externalDataDto);
              }
            }
            catch (EntityAlreadyInUseException ex)
            {
              // TryAddExternalData rethrows this after its own one-second pause, so a locked order
              // waits two seconds in all before it is queued again.
              Thread.Sleep(1000);
              IxteTra.CreateOrderExternalData.Add(externalDataDto);
            }
            catch (Exception ex)
            {
              // Any other failure drops the item after logging it; it is not queued again.
              PluginContext.Log.Error(ex.ToString());
            }
          }
        });
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }
    #endregion

    /// <summary>
    /// Passed as the icon of both guest buttons registered in the constructor.
    /// </summary>
    public string icon = "M30.705 0C22.5615 0 14.7516 3.23498 8.99329 8.99329C3.23498 14.7516 0 22.5615 0 30.705V144H113.295C117.327 144 121.32 143.206 125.045 141.663C128.771 140.12 132.155 137.858 135.007 135.007C137.858 132.155 140.12 128.771 141.663 125.045C143.206 121.32 144 117.327 144 113.295V0H30.705ZM30.9 44.31C28.2092 44.31 25.5788 43.5121 23.3415 42.0171C21.1041 40.5222 19.3604 38.3974 18.3306 35.9114C17.3009 33.4254 17.0315 30.6899 17.5564 28.0508C18.0814 25.4117 19.3771 22.9875 21.2798 21.0848C23.1825 19.1821 25.6067 17.8864 28.2458 17.3614C30.8849 16.8365 33.6204 17.1059 36.1064 18.1356C38.5924 19.1653 40.7172 20.9091 42.2121 23.1465C43.7071 25.3838 44.505 28.0142 44.505 30.705C44.505 34.3133 43.0716 37.7738 40.5202 40.3252C37.9688 42.8766 34.5083 44.31 30.9 44.31V44.31ZM72.195 126.9C69.5042 126.9 66.8738 126.102 64.6365 124.607C62.3991 123.112 60.6553 120.987 59.6256 118.501C58.5959 116.015 58.3265 113.28 58.8514 110.641C59.3764 108.002 60.6721 105.578 62.5748 103.675C64.4775 101.772 66.9017 100.476 69.5408 99.9514C72.1799 99.4265 74.9154 99.6959 77.4014 100.726C79.8874 101.755 82.0122 103.499 83.5071 105.736C85.0021 107.974 85.8 110.604 85.8 113.295C85.8 116.903 84.3666 120.364 81.8152 122.915C79.2638 125.467 75.8033 126.9 72.195 126.9ZM72.195 85.605C69.5042 85.605 66.8738 84.8071 64.6365 83.3121C62.3991 81.8172 60.6553 79.6924 59.6256 77.2064C58.5959 74.7204 58.3265 71.9849 58.8514 69.3458C59.3764 66.7067 60.6721 64.2825 62.5748 62.3798C64.4775 60.4771 66.9017 59.1814 69.5408 58.6564C72.1799 58.1315 74.9154 58.4009 77.4014 59.4306C79.8874 60.4603 82.0122 62.2041 83.5071 64.4415C85.0021 66.6788 85.8 69.3092 85.8 72C85.8 75.6083 84.3666 79.0688 81.8152 81.6202C79.2638 84.1716 75.8033 85.605 72.195 85.605V85.605ZM72.195 44.31C69.5042 44.31 66.8738 43.5121 64.6365 42.0171C62.3991 40.5222 60.6553 38.3974 59.6256 35.9114C58.5959 33.4254 58.3265 30.6899 58.8514 28.0508C59.3764 25.4117 60.6721 22.9875 62.5748 21.0848C64.4775 19.1821 66.9017 17.8864 69.5408 17.3614C72.1799 16.8365 74.9154 17.1059 77.4014 18.1356C79.8874 19.1653 82.0122 20.9091 83.5071 23.1465C85.0021 25.3838 85.8 28.0142 85.8 30.705C85.8 32.4916 85.4481 34.2608 84.7644 35.9114C84.0807 37.562 83.0785 39.0618 81.8152 40.3252C80.5518 41.5885 79.052 42.5907 77.4014 43.2744C75.7508 43.9581 73.9816 44.31 72.195 44.31V44.31ZM113.49 126.9C110.799 126.9 108.169 126.102 105.931 124.607C103.694 123.112 101.95 120.987 100.921 118.501C99.8909 116.015 99.6215 113.28 100.146 110.641C100.671 108.002 101.967 105.578 103.87 103.675C105.773 101.772 108.197 100.476 110.836 99.9514C113.475 99.4265 116.21 99.6959 118.696 100.726C121.182 101.755 123.307 103.499 124.802 105.736C126.297 107.974 127.095 110.604 127.095 113.295C127.095 116.903 125.662 120.364 123.11 122.915C120.559 125.467 117.098 126.9 113.49 126.9ZM113.49 44.31C110.799 44.31 108.169 43.5121 105.931 42.0171C103.694 40.5222 101.95 38.3974 100.921 35.9114C99.8909 33.4254 99.6215 30.6899 100.146 28.0508C100.671 25.4117 101.967 22.9875 103.87 21.0848C105.773 19.1821 108.197 17.8864 110.836 17.3614C113.475 16.8365 116.21 17.1059 118.696 18.1356C121.182 19.1653 123.307 20.9091 124.802 23.1465C126.297 25.3838 127.095 28.0142 127.095 30.705C127.095 32.4916 126.743 34.2608 126.059 35.9114C125.376 37.562 124.374 39.0618 123.11 40.3252C121.847 41.5885 120.347 42.5907 118.696 43.2744C117.046 43.9581 115.277 44.31 113.49 44.31V44.31Z";

    /// <summary>
    /// Adds one external data entry, making at most five attempts when the order revision
    /// conflicts. Trace: each EntityModifiedException lowers maxRetries from 5, and the attempt
    /// that brings it to 0 logs and stops. A conflict also counts as success if the stored value
    /// already equals the one being written. A lock conflict goes back to the caller; any other
    /// error is logged and ends the loop.
    /// </summary>
    private void TryAddExternalData(IOrder order, string key, ExternalDataItem extrnalData, IOperationService os)
    {
      int maxRetries = 5;
      bool exitFromLoop = false;
      do
      {
        try
        {
          // The order is fetched again on each attempt so the call carries its current revision,
          // not the one passed in.
          os.AddOrderExternalData(key, extrnalData, os.GetOrderById(order.Id), os.AuthenticateByPin("PIN_PLACEHOLDER"));
        }
        catch (EntityModifiedException ex1)
        {
          // Another writer may have stored the same value in the meantime, which makes retrying
          // needless.
          string storedData = os.TryGetOrderExternalDataByKey(PluginContext.Operations.GetOrderById(order.Id), key);
          PluginContext.Log.Info("AddOrderExternalData\r\n" + JsonConvert.SerializeObject(storedData));
          if (storedData == extrnalData.Value)
          {
            PluginContext.Log.Info($"External datas for order '{order.Id}' are equal");
            exitFromLoop = true;
            break;
          }
          --maxRetries;
          if (maxRetries <= 0)
          {
            PluginContext.Log.Error(ex1.ToString());
            exitFromLoop = true;
            break;
          }
          // The revision logged is that of the order passed in, not the one fetched again.
          PluginContext.Log.Info($"Add external data to order '{order.Id}' (Revision: {order.Revision}) failed. Tries remain {maxRetries}/{5}");
          Thread.Sleep(100);
          continue;
        }
        catch (EntityAlreadyInUseException ex)
        {
          Thread.Sleep(1000);
          throw;
        }
        catch (Exception ex)
        {
          PluginContext.Log.Error(ex.ToString());
          exitFromLoop = true;
        }
        // Reached after a successful add or a logged generic error; either one ends the loop.
        break;
      }
      while (!exitFromLoop);
    }

    /// <summary>
    /// When an order with guest data is split across cash registers, each new order gets a copy of
    /// the guest list, the selected guest and the card, plus its own point-of-sale name. The entry
    /// of the original order is removed. Transaction ids are not copied.
    /// </summary>
    private void OrderSplittedByCashRegisters((IOrder order, Guid[] newOrderIds, IUser user) tuple)
    {
      HotelData data = Storage.GetData(tuple.order.Id);
      if (data == null)
        return;
      Storage.RemoveData(tuple.order.Id);
      foreach (Guid orderId in tuple.newOrderIds)
      {
        string posName = IxteTra.GetPosName(orderId);
        Storage.AddData(new HotelData()
        {
          orderId = orderId,
          Selected = data.Selected,
          data = data.data,
          Card = data.Card,
          PosName = posName
        });
      }
      Storage.Save();
    }

    /// <summary>
    /// Returns a point-of-sale name only for orders in New or Bill status; other statuses, and any
    /// exception, give null.
    /// </summary>
    public static string GetPosName(Guid order)
    {
      try
      {
        if (PluginContext.Operations.GetOrderById(order).Status != OrderStatus.New && PluginContext.Operations.GetOrderById(order).Status != OrderStatus.Bill)
          return null;
        return PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(order)).PointOfSale?.Name;
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
      return null;
    }

    /// <summary>
    /// Opens MemberScreen for an order that already has guest data. Otherwise a ChooseButton dialog
    /// runs first, and only with ClientFound and at least one guest is a new HotelData saved, with
    /// the first guest selected, before MemberScreen opens. Invoke is synchronous, so the button
    /// callback waits until the dialogs close.
    /// </summary>
    private void AddGuest(IOrder order)
    {
      HotelData data = Storage.GetData(order.Id);
      if (data != null)
      {
        Application.Current.Dispatcher.Invoke(() =>
        {
          new MemberScreen(data).ShowDialog();
        });
      }
      else
      {
        Application.Current.Dispatcher.Invoke(() =>
        {
          ChooseButton chooseButton = new ChooseButton();
          chooseButton.ShowDialog();
          if (chooseButton.State != StateType.ClientFound)
            return;
          List<Guest> guests = chooseButton.guests;
          if (guests == null || guests.Count <= 0)
            return;
          HotelData hotelData = new HotelData()
          {
            orderId = order.Id,
            data = guests
          };
          Storage.AddData(hotelData);
          Storage.SelectGuest(order.Id, guests.First<Guest>());
          Storage.Save();
          new MemberScreen(hotelData).ShowDialog();
        });
      }
    }

    /// <summary>
    /// Reports payments of other payment types on a closed order to Ixvinex, one request per
    /// payment, and stores the returned transaction ids on the order's HotelData. OnNext cancels
    /// these ids when the order is later deleted. All errors are logged and swallowed.
    /// </summary>
    private void ProcessPaymentsForOrder(Guid orderId, IEnumerable<IPaymentItem> processedPayments)
    {
      try
      {
        PluginContext.Log.Info("ProcessPaymentsForOrder");
        IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
        HotelData data = Storage.GetData(orderId);
        List<string> tids = new List<string>();
        // Change given back. Example: ResultSum 950 and a single cash payment of 1000 give a
        // charge of 50.
        decimal charge = order.Payments.Sum<IPaymentItem>(p => p.Sum) - order.ResultSum;
        PluginContext.Log.Info("charge " + charge.ToString());
        // If one transaction id per payment is already stored, the order was reported before and
        // nothing is sent again.
        if (data != null && data.tids != null && data.tids.Count == processedPayments.Count<IPaymentItem>())
          return;
        if (data == null)
        {
          PluginContext.Log.Info("Сохраняем информацию о заказе");
          data = new HotelData()
          {
            orderId = order.Id,
            tids = tids
          };
          Storage.AddData(data);
          Storage.Save();
        }
        foreach (IPaymentItem processedPayment in processedPayments)
        {
          PluginContext.Log.Info("paymentType name " + processedPayment.Type.Name);
          decimal sum = processedPayment.Sum;
          // Cash is reduced by the change so that only the amount kept is reported; with the
          // example above, 1000 becomes 950.
          if (processedPayment.Type.Kind == PaymentTypeKind.Cash)
            sum -= charge;
          PaymentRequest paymentRequest = new PaymentRequest();
          // When HotelData was just created here, Selected is null, so guestId and roomStayId are
          // sent as null.
          paymentRequest.guestId = data?.Selected?.id;
          paymentRequest.paymentMethod = processedPayment.Type.Kind == PaymentTypeKind.Cash ? "Cash" : "Card";
          paymentRequest.roomStayId = data?.Selected?.roomStays.FirstOrDefault<RoomStay>()?.id;
          paymentRequest.services = TravelinePaymentProcessor.GetServices(sum, order);
          PaymentResponse paymentResponse = Ixvinex.Payment(paymentRequest);
          tids.Add(paymentResponse.transactionId);
        }
        // Replaces whatever id list the data held with the ids collected in this call.
        data.tids = tids;
        Storage.Save();
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    /// <summary>
    /// Cancels the Ixvinex transaction behind a past order being returned. If no "CashlessTD" entry
    /// exists but the order was paid with the credit or deposit type, it throws. With neither, it
    /// does nothing. A failed cancel throws, and only a successful one records the order in
    /// stornedOrders.
    /// </summary>
    internal static void ReturnPastOrder(Guid orderId)
    {
      PluginContext.Log.Info("ReturnPastOrder");
      if (IxteTra.stornedOrders.Contains(orderId))
        return;
      PastOrder pastOrder = PluginContext.Operations.GetPastOrder(orderId);
      string travelineExternalData = pastOrder.PublicExternalData.ContainsKey("CashlessTD") ? pastOrder.PublicExternalData["CashlessTD"] : null;
      if (travelineExternalData == null && pastOrder.Payments.Any<PastOrderPayment>(x =>
      {
        Guid id = x.PaymentType.Id;
        return id == IxteTra.CreditPaymentType?.Id || id == IxteTra.DepositPaymentType?.Id;
      }))
        throw new PaymentActionFailedException("ERROR");
      if (travelineExternalData == null)
        return;
      PluginContext.Log.Info("Past order return\r\n" + travelineExternalData);
      if (!Ixvinex.Cancel(JsonConvert.DeserializeObject<TravelineExternalData>(travelineExternalData).TransactionId))
        throw new PaymentActionFailedException("Не удалось провести возврат");
      IxteTra.stornedOrders.Add(orderId);
    }

    /// <summary>
    /// Both branches do the same thing: an order with a credit or a deposit payment goes to
    /// CancelAndReturn, and any other order is ignored.
    /// </summary>
    private void OrderStorned((IOrder order, Guid terminalId, IUser user) tuple)
    {
      PluginContext.Log.Info("OrderStorned");
      if (tuple.order.Payments.Any<IPaymentItem>(p => p.Type.Id == IxteTra.CreditPaymentType?.Id))
      {
        PluginContext.Log.Info("Возврат оплат");
        IxteTra.CancelAndReturn(tuple.order);
        return;
      }
      if (!tuple.order.Payments.Any<IPaymentItem>(p => p.Type.Id == IxteTra.DepositPaymentType?.Id))
        return;
      PluginContext.Log.Info("Возврат оплат");
      IxteTra.CancelAndReturn(tuple.order);
    }

    /// <summary>
    /// Cancels the transaction stored on an order that has a credit or deposit payment. Every
    /// failure is logged and reaches the caller as a PaymentActionFailedException; a generic error
    /// is wrapped with its message.
    /// </summary>
    public static void CancelAndReturn(IOrder order)
    {
      PluginContext.Log.Info("CancelAndReturn");
      try
      {
        if (!order.Payments.Any<IPaymentItem>(p =>
        {
          Guid id = p.Type.Id;
          return id == IxteTra.CreditPaymentType?.Id || id == IxteTra.DepositPaymentType?.Id;
        }))
          return;
        if (!Ixvinex.Cancel(IxteTra.GetTId(order)))
          throw new PaymentActionFailedException("Не удалось провести возврат");
      }
      catch (PaymentActionFailedException ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw;
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw new PaymentActionFailedException(ex.Message);
      }
    }

    /// <summary>
    /// Reads the transaction id out of the order's "CashlessTD" JSON written by SaveData. Any
    /// exception inside, including the one thrown for a null entry, is logged at info level and
    /// gives null, which is then passed to Ixvinex.Cancel.
    /// </summary>
    private static string GetTId(IOrder order)
    {
      PluginContext.Log.Info("GetTId");
      PluginContext.Log.Info("Возврат оплат");
      try
      {
        string travelineExternalDataSerialized = OperationArgumentExtensions.GetOrderAllExternalData(order, true)["CashlessTD"];
        if (travelineExternalDataSerialized == null)
          throw new PaymentActionFailedException("ERROR");
        return JsonConvert.DeserializeObject<TravelineExternalData>(travelineExternalDataSerialized).TransactionId;
      }
      catch (Exception ex)
      {
        PluginContext.Log.Info(ex.Message);
        return null;
      }
    }

    /// <summary>
    /// In fz54 mode, before a credit or deposit payment is added, it looks up the guests staying in
    /// the room named by the payment's counteragent user. The cashier picks one, and the order's
    /// HotelData is replaced with all guests, the one picked and the point-of-sale name. Every
    /// failure shows a warning and becomes an OperationCanceledException; a WebException gets the
    /// connectivity message.
    /// </summary>
    private void BeforePaymentAdded((IPaymentItem payment, IOrder order, IViewManager viewManager) tuple)
    {
      PluginContext.Log.Info("BeforePaymentAdded");
      try
      {
        Guid id = tuple.payment.Type.Id;
        if (id != IxteTra.CreditPaymentType?.Id && id != IxteTra.DepositPaymentType?.Id)
          return;
        HotelData data = Storage.GetData(tuple.order.Id);
        string roomNumber = PluginContext.Operations.GetUserById((tuple.payment.AdditionalData as CreditPaymentItemAdditionalData).CounteragentUserId)?.Name;
        List<Guest> allGuests = Ixvinex.GetGuests(roomNumber, null, null, true);
        List<Guest> guests = allGuests;
        // An empty guest list means nobody is checked in to that room, so the payment is refused.
        if (!guests.Any<Guest>())
          throw new OperationCanceledException("Операция недоступна – гость еще не заселен");
        PluginContext.Log.Info("GetCurrentBookingInfo");
        guests = this.GetCurrentBookingInfo(tuple.viewManager, roomNumber, guests);
        string posName = IxteTra.GetPosName(tuple.order.Id);
        // Storage is changed on the UI dispatcher; the new data keeps the full guest list but
        // selects the guest that was picked.
        Application.Current.Dispatcher.Invoke(() =>
        {
          if (data != null)
          {
            Storage.RemoveData(tuple.order.Id);
            data = null;
          }
          data = new HotelData()
          {
            orderId = tuple.order.Id,
            data = allGuests,
            Selected = guests.First<Guest>(),
            PosName = posName
          };
          Storage.AddData(data);
          Storage.SelectGuest(tuple.order.Id, guests.First<Guest>());
          Storage.Save();
        });
        if (data == null)
          throw new OperationCanceledException("Операция недоступна – гость еще не заселен");
      }
      catch (WebException ex)
      {
        PluginContext.Operations.AddWarningMessage("Операция недоступна – проверьте интернет соединение", "TraveLinePLugin");
        throw new OperationCanceledException("Операция недоступна – проверьте интернет соединение");
      }
      catch (Exception ex)
      {
        PluginContext.Operations.AddWarningMessage(ex.Message, "TraveLinePLugin");
        throw new OperationCanceledException(ex.Message);
      }
    }

    /// <summary>
    /// Shows the Reservation dialog with one item per guest, named "first last middle" with an
    /// empty middle name when none is set, and returns the guests whose id matches the one picked.
    /// Closing without a choice throws inside Invoke; the dispatcher passes that exception to the
    /// caller, and it becomes an OperationCanceledException.
    /// </summary>
    private List<Guest> GetCurrentBookingInfo(IViewManager vm, string roomNumber, List<Guest> guests)
    {
      try
      {
        Reservation window = null;
        ReservationViewModel viewModel = new ReservationViewModel(roomNumber, guests.ConvertAll<ReservationItem>(g => new ReservationItem()
        {
          Name = (g.firstName + " " + g.lastName + " " + (g.middleName ?? "")),
          Id = g.id
        }));
        Application.Current.Dispatcher.Invoke(() =>
        {
          window = new Reservation(vm, viewModel);
          window.ShowDialog();
          if (string.IsNullOrEmpty(window.GuestId))
            throw new TravelineCancelException("Выбор гостя отменён пользователем.");
        });
        return guests.Where<Guest>(g => g.id == window.GuestId).ToList<Guest>();
      }
      catch (TravelineCancelException ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw new OperationCanceledException(ex.Message);
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw;
      }
    }

    /// <summary>
    /// In fz54 mode, charges the guest selected for the order through Ixvinex for the total of its
    /// credit and deposit payments, and stores the transaction id in the order's external data. It
    /// returns early when the order has no such payment or the screen and fiscal state don't allow
    /// the charge. Any failure becomes an OperationCanceledException, which stops the payment.
    /// </summary>
    private void BeforeProceedOrderPayment((IOrder order, IViewManager viewManager, IOperationService operationService) tuple)
    {
      PluginContext.Operations.GetHostTerminalPointsOfSale();
      PluginContext.Log.Info("BeforeProceedOrderPayment " + tuple.order.Status.ToString());
      if (!tuple.order.Payments.Any<IPaymentItem>(p =>
      {
        Guid id = p.Type.Id;
        return id == IxteTra.CreditPaymentType?.Id || id == IxteTra.DepositPaymentType?.Id;
      }))
        return;
      try
      {
        bool fiscalChequeBeforePaymentEnabled = tuple.order.Tables[0].RestaurantSection.FiscalChequeBeforePaymentEnabled;
        PluginContext.Log.Info($"fiscalChequeBeforePaymentEnabled = {fiscalChequeBeforePaymentEnabled}");
        bool fastFoodOrder = tuple.order.IsFastFoodOrder;
        bool fiscalizedBeforePayment = tuple.order.IsFiscalizedBeforePayment;
        bool isFiscalizedPayment = tuple.order.Payments.Any<IPaymentItem>(p =>
        {
          Guid id = p.Type.Id;
          if (id == IxteTra.CreditPaymentType?.Id && (IxteTra.CreditPaymentType?.PrintCheque ?? false))
            return true;
          return id == IxteTra.DepositPaymentType?.Id && (IxteTra.DepositPaymentType?.PrintCheque ?? false);
        });
        // True when the order was not fiscalized before payment and neither plugin payment type
        // prints a cheque.
        bool shouldntFiscalize = !fiscalizedBeforePayment && !isFiscalizedPayment;
        PluginContext.Log.Info($"isFiscalized = {fiscalizedBeforePayment} isFiskalizedPayment={isFiscalizedPayment} shouldntFicalized {shouldntFiscalize}");
        IScreen currentScreen = IxteTra.CurrentScreen;
        // Fast-food orders may be charged from the order edit or pay screen once fiscalization
        // allows it; table orders only after fiscalization before payment, and only from the
        // section schema or pay screen.
        bool canPayFastFoodOrder = ((fiscalChequeBeforePaymentEnabled && fiscalizedBeforePayment) || !fiscalChequeBeforePaymentEnabled) && fastFoodOrder && (currentScreen is IOrderEditScreen || currentScreen is IOrderPayScreen);
        bool canPayWithFiscalization = !fastFoodOrder && fiscalChequeBeforePaymentEnabled && fiscalizedBeforePayment && (currentScreen is ISectionSchemaScreen || currentScreen is IOrderPayScreen);
        bool canPayWithoutFiscalization = !fiscalChequeBeforePaymentEnabled && currentScreen is IOrdersByTablesScreen;
        Type screenType = currentScreen.GetType();
        PluginContext.Log.Info(string.Format("Screen: {0} canPayFastFoodOrder = {1} canPayWithFiscalization = {2} canPayWithoutFiscalization = {3}", screenType.Name, canPayFastFoodOrder, canPayWithFiscalization, canPayWithoutFiscalization));
        // Example: a fast-food order that prints a cheque, shown on the order edit screen with the
        // fiscal cheque before payment setting off, passes through the second flag and is charged.
        if (!shouldntFiscalize && !canPayFastFoodOrder && !canPayWithFiscalization)
          return;
        HotelData data = Storage.GetData(tuple.order.Id);
        // Only the plugin payment types are summed. Example: credit 300 plus cash 200 gives 300.
        decimal sum = tuple.order.Payments.Where<IPaymentItem>(p =>
        {
          Guid id = p.Type.Id;
          return id == IxteTra.CreditPaymentType?.Id || id == IxteTra.DepositPaymentType?.Id;
        }).Sum<IPaymentItem>(x => x.Sum);
        // An order holding both types counts as credit, and its sum includes the deposit part.
        bool isCredit = tuple.order.Payments.Any<IPaymentItem>(p => p.Type.Id == IxteTra.CreditPaymentType?.Id);
        if (!isCredit)
        {
          // A room stay without a deposit counts as 0. Example: deposit 500 against a sum of 700
          // shows the warning and cancels.
          decimal depositAmount = data.Selected.roomStays.FirstOrDefault<RoomStay>()?.deposit?.amount ?? 0M;
          if (sum > depositAmount)
          {
            PluginContext.Operations.AddWarningMessage(string.Format("Не удалось провести оплату, сумма депозита({0:0.00}) меньше оплачиваемой суммы заказа", depositAmount), "TraveLinePLugin");
            throw new OperationCanceledException(string.Format("Не удалось провести оплату, сумма депозита({0:0.00}) меньше оплачиваемой суммы заказа", depositAmount));
          }
        }
        PaymentResponse paymentResponse = Ixvinex.Payment(new PaymentRequest()
        {
          guestId = data.Selected.id,
          paymentMethod = isCredit ? "Credit" : "Deposit",
          roomStayId = data.Selected.roomStays.FirstOrDefault<RoomStay>()?.id,
          services = IxteTra.GetServices(sum, tuple.order),
          receipt = new Receipt()
          {
            PaymentMethodAttributeType = PaymentMethodType.Credit
          }
        });
        if (paymentResponse == null)
        {
          PluginContext.Operations.AddWarningMessage("Не удалось провести оплату", "TraveLinePLugin");
          throw new OperationCanceledException("Не удалось провести оплату");
        }
        // Stored only after Ixvinex returned a response; CancelAndReturn and ReturnPastOrder read
        // this entry later.
        IxteTra.SaveData(tuple.order, tuple.operationService, sum, paymentResponse.transactionId);
      }
      catch (PaymentActionFailedException ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw new OperationCanceledException(ex.Message);
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        throw new OperationCanceledException(ex.Message);
      }
    }

    /// <summary>
    /// Spreads the charged sum over the order's non-deleted product lines in proportion to each
    /// line's ResultSum, and adds the rounding remainder to the last line. Example: three lines of
    /// 100, ResultSum 300, sum 100: each line gets 33.33, 0.01 remains, and the last line becomes
    /// 33.34. A ResultSum of zero throws DivideByZeroException.
    /// </summary>
    public static List<Service> GetServices(decimal sum, IOrder order)
    {
      decimal orderSum = order.ResultSum;
      decimal multiplierForLine = sum / orderSum;
      List<Service> services = new List<Service>();
      foreach (IOrderProductItem orderProductItem in order.Items.OfType<IOrderProductItem>().Where(item => !item.Deleted))
      {
        decimal amount = Math.Round(orderProductItem.ResultSum * multiplierForLine, 2);
        sum -= amount;
        // total carries the full line amount while payment carries only its share. vat is the VAT
        // included in the line; for example 120 at 20% gives 20.00, and a missing rate gives 0.
        services.Add(new Service()
        {
          name = orderProductItem.Product.Name,
          payment = new Payment()
          {
            amount = amount
          },
          serviceKind = "service",
          total = new Amount()
          {
            amount = orderProductItem.ResultSum
          },
          vat = Math.Round(orderProductItem.ResultSum * orderProductItem.TaxPercent.GetValueOrDefault() / (orderProductItem.TaxPercent.GetValueOrDefault() + 100M), 2),
          vatKind = IxteTra.GetVat(orderProductItem.TaxPercent)
        });
      }
      // With no product lines the remainder is dropped and an empty list is returned.
      if (sum != 0M && services.Count > 0)
      {
        services.LastOrDefault().payment.amount += sum;
        services.LastOrDefault().payment.amount = Math.Round(services.LastOrDefault().payment.amount, 2);
      }
      return services;
    }

    /// <summary>
    /// Maps only rates of 0, 10 and 20 to Vat codes; any other rate, or no rate, gives "None".
    /// </summary>
    private static string GetVat(Decimal? taxPercent)
    {
      if (!taxPercent.HasValue)
        return "None";
      Decimal num = taxPercent.Value;
      if (num == 0M)
        return "Vat0";
      if (!(num == 10M))
        return num == 20M ? "Vat20" : "None";
      return "Vat10";
    }

    /// <summary>
    /// Serializes the transaction id and the sum as JSON and stores them under "CashlessTD" on a
    /// freshly fetched copy of the order. Unlike TryAddExternalData, it does not retry, so errors
    /// go to the caller.
    /// </summary>
    private static void SaveData(IOrder order, IOperationService os, decimal sum, string transactionId)
    {
      TravelineExternalData travelineExternalData = new TravelineExternalData()
      {
        TransactionId = transactionId,
        Sum = sum
      };
      string externalData = JsonConvert.SerializeObject(travelineExternalData);
      PluginContext.Log.Info("AddOrderExternalData\r\n" + externalData);
      os.AddOrderExternalData("CashlessTD", new ExternalDataItem(externalData, true), PluginContext.Operations.GetOrderById(order.Id), os.AuthenticateByPin("PIN_PLACEHOLDER"));
    }

    /// <summary>
    /// Set by the screen observer. The background task and BeforeProceedOrderPayment read it, and
    /// it stays null until the first screen notification.
    /// </summary>
    public static IScreen CurrentScreen { get; set; }

    /// <summary>
    /// Records the screen before anything else so later readers see it even if the logging call on
    /// the dispatcher fails.
    /// </summary>
    public void OnNext(IScreen screen)
    {
      IxteTra.CurrentScreen = screen;
      try
      {
        Application.Current.Dispatcher.Invoke(() =>
        {
          if (screen is IOrderEditScreen)
            PluginContext.Log.Info("Show");
          else
            PluginContext.Log.Info("Hide");
        });
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    /// <summary>
    /// Handles only Updated events. A deleted order has every stored Ixvinex transaction cancelled,
    /// ignoring each result, and its id list cleared. A closed order on the main terminal has its
    /// payments of other payment types reported through ProcessPaymentsForOrder.
    /// </summary>
    public void OnNext(EntityChangedEventArgs<IOrder> args)
    {
      try
      {
        if (args.EventType == EntityEventType.Updated)
        {
          IOrder clientOrder = args.Entity;
          HotelData data = Storage.GetData(clientOrder.Id);
          if (args.Entity.Status == OrderStatus.Deleted)
          {
            if (data?.tids == null)
              return;
            foreach (string id in data.tids)
              Ixvinex.Cancel(id);
            data.tids = new List<string>();
            Storage.Save();
          }
          else
          {
            if (!PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal || args.Entity.Status != OrderStatus.Closed)
              return;
            IEnumerable<IPaymentItem> otherPayments = clientOrder.Payments.Where<IPaymentItem>(p =>
            {
              Guid id = p.Type.Id;
              // Payment types outside the two handled ids count as other currencies and trigger
              // the report.
              return !this._validPaymentsTypeIds.Contains<Guid?>(id);
            });
            if (!otherPayments.Any<IPaymentItem>())
              return;
            PluginContext.Log.Info("Попали сюда потому что есть оплата другой валютой");
            this.ProcessPaymentsForOrder(args.Entity.Id, otherPayments);
          }
        }
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

    public void OnError(Exception error)
    {
      PluginContext.Log.Error(error.ToString());
    }

    public void OnCompleted()
    {
    }

    #region IDisposable Members

    /// <summary>
    /// Releases every subscription, the last registered first, and then stops the UI dispatcher.
    /// </summary>
    public void Dispose()
    {
      while (this.subscriptions.Count > 0)
        this.subscriptions.Pop().Dispose();
      IxteTra.ShutdownUiDispatcher();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Reuses an Application that already exists. Otherwise it starts one on a new STA thread, as
    /// WPF requires, and blocks until its Startup event fires so that Application.Current is set on
    /// return. OnExplicitShutdown keeps the dispatcher running after dialogs close, until
    /// ShutdownUiDispatcher.
    /// </summary>
    private static void InitializeUiDispatcher()
    {
      if (Application.Current != null)
        return;
      using (ManualResetEvent uiThreadStartedSignal = new ManualResetEvent(false))
      {
        Thread thread = new Thread(() =>
        {
          Application app = new Application()
          {
            ShutdownMode = ShutdownMode.OnExplicitShutdown
          };
          StartupEventHandler startupHandler = null;
          startupHandler = (s, e) =>
          {
            uiThreadStartedSignal.Set();
            // The handler removes itself because it has to signal only once.
            app.Startup -= startupHandler;
          };
          app.Startup += startupHandler;
          app.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // The signal is disposed when the using block ends, which comes only after Set has
        // released this wait.
        uiThreadStartedSignal.WaitOne();
      }
    }

    private static void ShutdownUiDispatcher()
    {
      // Queues the shutdown and returns without waiting for the dispatcher to stop.
      Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
    }
    #endregion

    /// <summary>
    /// Item of CreateOrderExternalData; the background task reads only OrderId.
    /// </summary>
    public class ExternalDataDto
    {
      public Guid OrderId { get; set; }

      public Guid TerminalId { get; set; }
    }
  }
}
