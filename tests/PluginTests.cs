/*
 * These tests run the plug-in against LocalHost, which acts as the POS host, and a local
 * HotelServer seeded from guests.json. They cover deposit and credit payments, returns, cheque
 * refunds, past-order returns, deleted and split orders, and the data file. The static constructor
 * wires every PluginContext service to the one host and creates the server before any test runs.
 * Orders, guest choices and hotel deposits live in shared static state and carry over between
 * tests, so the assembly attribute below makes the tests run one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.IxteTra;
using Resto.Front.Api.IxteTra.Models;
using Resto.Front.Api.IxteTra.Properties;
using Resto.Front.Api.IxteTra.Windows;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    /// <summary>
    /// A fresh temp folder per run keeps data.json from earlier runs out of the way;
    /// StorageKeepsGuestChoiceInDataFile reads the file back from this path.
    /// </summary>
    static readonly LocalHost host = new LocalHost { DataPath = Path.Combine(Path.GetTempPath(), "ixtetra-tests-" + Guid.NewGuid()) };
    /// <summary>
    /// Both types are Credit kind; their names come from the same settings keys the plug-in reads,
    /// so payments and cheque lines using these names are recognised as the plug-in's own.
    /// </summary>
    static readonly PaymentType credit = new PaymentType { Name = Settings.Default.credit_payment_key, Kind = PaymentTypeKind.Credit };
    static readonly PaymentType deposit = new PaymentType { Name = Settings.Default.deposit_payment_key, Kind = PaymentTypeKind.Credit };
    static readonly HotelServer.HotelServer server;

    static PluginTests()
    {
        PluginContext.Operations = host;
        PluginContext.Notifications = host;
        PluginContext.Integration = host;
        PluginContext.Log = host;
        host.PaymentTypes.AddRange(new[] { credit, deposit });

        // Port 0 lets the OS pick a free port; the listener is stopped again so the hotel server
        // can take that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The URL goes into Settings before the server is created, so the plug-in and the server
        // share one address.
        Settings.Default.server = $"http://localhost:{port}/";
        server = new HotelServer.HotelServer(Settings.Default.server, JArray.Parse(File.ReadAllText("guests.json")));
    }

    static Order NewOrder(decimal sum, params PaymentItem[] payments)
    {
        // The single product line carries the whole sum at 20% tax, so service splits of this
        // order give one line.
        var order = new Order { ResultSum = sum, Payments = payments, Items = new List<IOrderRootItem> { new ProductItem { Name = "Завтрак", ResultSum = sum, TaxPercent = 20 } } };
        // Registering the order lets the host find it by id.
        host.Orders[order.Id] = order;
        return order;
    }

    /// <summary>
    /// Single throws if room 101 has no guest with this id, or more than one.
    /// </summary>
    static Guest GuestInRoom101(string id) => Ixvinex.GetGuests("101").Single(g => g.id == id);

    static void SelectGuest(Guid orderId, string guestId)
    {
        // The guest list for room 101 is stored for the order first; the choice is then made from
        // that same list.
        Storage.AddData(new HotelData { orderId = orderId, data = Ixvinex.GetGuests("101") });
        Storage.SelectGuest(orderId, GuestInRoom101(guestId));
    }

    /// <summary>
    /// Each call asks the hotel again, so a value read after a payment shows the server's current
    /// deposit.
    /// </summary>
    static decimal Deposit(string guestId) => GuestInRoom101(guestId).roomStays[0].deposit.amount;

    [Fact]
    public void DepositProcessorPaysAndReturnsThroughHotel()
    {
        var order = NewOrder(300);
        SelectGuest(order.Id, "g-1");
        var before = Deposit("g-1");
        var processor = new TravelinePaymentProcessor();
        var context = new PaymentDataContext();

        // Only the sum, order, host and context are given; the other arguments are null.
        processor.Pay(300, order, null, Guid.Empty, null, null, host, null, null, context);
        Assert.Equal(before - 300, Deposit("g-1"));

        // The return reuses the same context, so it refers to the transaction the Pay call just
        // made.
        processor.ReturnPayment(300, order.Id, Guid.Empty, Guid.Empty, null, null, null, null, context);
        Assert.Equal(before, Deposit("g-1"));
        // The hotel cancels a transaction once; a second return is refused.
        Assert.Throws<PaymentActionFailedException>(() => processor.ReturnPayment(300, order.Id, Guid.Empty, Guid.Empty, null, null, null, null, context));
    }

    [Fact]
    public void PayFailsPastDepositOrWithoutGuest()
    {
        // 2000 is more than the deposit of guest g-2, so the deposit processor refuses with this
        // fixed message.
        var order = NewOrder(2000);
        SelectGuest(order.Id, "g-2");
        var e = Assert.Throws<PaymentActionFailedException>(() => new TravelinePaymentProcessor().Pay(2000, order, null, Guid.Empty, null, null, host, null, null, new PaymentDataContext()));
        Assert.Equal("Не удалось провести оплату", e.Message);

        var context = new PaymentDataContext();
        // The credit processor charges the same 2000 to g-2 without a deposit limit and leaves
        // rollback data in the context.
        new TravelineCreditPaymentProcessor().Pay(2000, order, null, Guid.Empty, null, null, host, null, null, context);
        Assert.NotNull(context.GetRollbackData());

        // No guest was selected for this fresh order, so even a payment of 10 fails.
        Assert.Throws<PaymentActionFailedException>(() => new TravelineCreditPaymentProcessor().Pay(10, NewOrder(10), null, Guid.Empty, null, null, host, null, null, new PaymentDataContext()));
    }

    [Fact]
    public void ServicesSplitSumWithLeftoverOnLastLine()
    {
        var order = new Order
        {
            ResultSum = 300,
            Items = new List<IOrderRootItem>
            {
                new ProductItem { Name = "a", ResultSum = 100, TaxPercent = 20, AssignedModifiers = new List<IOrderModifierItem> { new ModifierItem { ResultSum = 30 } } },
                new ProductItem { Name = "b", ResultSum = 100, TaxPercent = 18m },
                new ProductItem { Name = "gone", ResultSum = 100, Deleted = true },
                new ProductItem { Name = "c", ResultSum = 100 },
            }
        };

        // Credit split: of the 300 order, each of the three live lines (the deleted one is
        // skipped) gets 100/300 × 100 = 33.33, and the last line takes the leftover, 100 − 66.66 =
        // 33.34. A null tax gives None. The VAT of line a is 100 × 20/120 = 16.67.
        var credit = TravelineCreditPaymentProcessor.GetServices(100, order);
        Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, credit.Select(s => s.payment.amount));
        Assert.Equal(new[] { "Vat20", "Vat18", "None" }, credit.Select(s => s.vatKind));
        Assert.Equal(16.67m, credit[0].vat);
        // The deposit processor counts the modifiers of a line into its share.
        var deposit = TravelinePaymentProcessor.GetServices(100, order);
        Assert.Equal(new[] { 43.33m, 33.33m, 23.34m }, deposit.Select(s => s.payment.amount));
        // Its total and VAT count them as well.
        Assert.Equal((130m, 21.67m), (deposit[0].total.amount, deposit[0].vat));
    }

    /// <summary>
    /// The handler is private, so it is called by reflection with the same tuple the notification
    /// sends. Exceptions come out wrapped in TargetInvocationException.
    /// </summary>
    static void ProceedOrderPayment(Order order) => typeof(IxteTra).GetMethod("BeforeProceedOrderPayment", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
        .Invoke(new IxteTra(), new object[] { ((IOrder)order, (Resto.Front.Api.UI.IViewManager)null, (IOperationService)host) });

    /// <summary>
    /// The order is already paid 500 with the credit type for guest g-2, and the current screen is
    /// the pay screen for it when payment proceeds.
    /// </summary>
    static Order PaidInNotificationMode(out IxteTra plugin)
    {
        plugin = new IxteTra();
        var order = NewOrder(500, new PaymentItem { Sum = 500, Type = credit });
        SelectGuest(order.Id, "g-2");
        IxteTra.CurrentScreen = new OrderPayScreen { Order = order };
        ProceedOrderPayment(order);
        return order;
    }

    /// <summary>
    /// The past order carries only the CashlessTD entry copied from the live order, so returns work
    /// from that stored transaction alone.
    /// </summary>
    static PastOrder PastOf(Order order) => new PastOrder { PublicExternalData = new Dictionary<string, string> { ["CashlessTD"] = host.TryGetOrderExternalDataByKey(order, "CashlessTD") } };

    [Fact]
    public void ProceedOrderPaymentChargesRoomAndStoresTransaction()
    {
        var order = PaidInNotificationMode(out _);
        // CashlessTD holds JSON whose TransactionId the later cancel and return paths use.
        var tid = JsonConvert.DeserializeObject<JObject>(host.TryGetOrderExternalDataByKey(order, "CashlessTD"))["TransactionId"];
        Assert.NotNull(tid);

        var overDeposit = NewOrder(5000, new PaymentItem { Sum = 5000, Type = deposit });
        SelectGuest(overDeposit.Id, "g-2");
        // 5000 paid by deposit is more than g-2 holds, so payment is cancelled and the host gets a
        // warning that contains 1000.00.
        var e = Assert.Throws<System.Reflection.TargetInvocationException>(() => ProceedOrderPayment(overDeposit));
        Assert.IsType<OperationCanceledException>(e.InnerException);
        Assert.Contains(host.Warnings, w => w.Contains("1000.00"));

        // Only the deposit's own share is held against the deposit, not the whole order.
        var partly = NewOrder(6000, new PaymentItem { Sum = 5500, Type = new PaymentType { Kind = PaymentTypeKind.Cash } }, new PaymentItem { Sum = 500, Type = deposit });
        SelectGuest(partly.Id, "g-1");
        // Only the 500 deposit share is checked against g-1's deposit; the 5500 cash part is not.
        ProceedOrderPayment(partly);
        Assert.NotNull(host.TryGetOrderExternalDataByKey(partly, "CashlessTD"));
    }

    [Fact]
    public void ChequeRefundCancelsRoomCharge()
    {
        var order = PaidInNotificationMode(out _);
        var refund = new ChequeTask { OrderId = order.Id, IsRefund = true, CardPayments = { new ChequeCardPayment { Name = credit.Name } } };

        // The refund cheque lists a card payment named after the credit type, so it cancels the
        // room charge and lets the cheque go ahead (a null result).
        Assert.Null(new ChequeTaskProcessor().BeforeDoChequeAction(refund, null, new CashRegisterChequeExtensions(), null));
        // Already cancelled by the refund: cancelling again is refused by the hotel.
        Assert.Throws<PaymentActionFailedException>(() => IxteTra.CancelAndReturn(order));

        // A refund of a past order paid with the credit type alone is handed back too.
        var past = PaidInNotificationMode(out _);
        host.PastOrders[past.Id] = PastOf(past);
        // The cheque's own OrderId matches no order; the past order is found through PastOrderId
        // in the cheque extensions. The failing cancel below shows its transaction was already
        // cancelled.
        new ChequeTaskProcessor().BeforeDoChequeAction(new ChequeTask { OrderId = Guid.NewGuid(), IsRefund = true, CardPayments = { new ChequeCardPayment { Name = credit.Name } } }, null, new CashRegisterChequeExtensions { PastOrderId = past.Id }, null);
        Assert.Throws<PaymentActionFailedException>(() => IxteTra.CancelAndReturn(past));
    }

    [Fact]
    public void PastOrderReturnCancelsOnceAndNeedsTransaction()
    {
        var order = PaidInNotificationMode(out _);
        host.PastOrders[order.Id] = PastOf(order);
        IxteTra.ReturnPastOrder(order.Id);
        // A second return of the same past order does not throw.
        IxteTra.ReturnPastOrder(order.Id);
        Assert.Throws<PaymentActionFailedException>(() => IxteTra.CancelAndReturn(order));

        // The hotel refuses to cancel a transaction twice, and the return fails.
        var refused = Guid.NewGuid();
        host.PastOrders[refused] = PastOf(order);
        Assert.Throws<PaymentActionFailedException>(() => IxteTra.ReturnPastOrder(refused));

        var unrecorded = Guid.NewGuid();
        // Paid with the credit type but holding no CashlessTD entry, this past order has no
        // transaction to return.
        host.PastOrders[unrecorded] = new PastOrder { Payments = new List<IPastOrderPayment> { new PastOrderPayment { PaymentType = credit } } };
        Assert.Throws<PaymentActionFailedException>(() => IxteTra.ReturnPastOrder(unrecorded));
    }

    [Fact]
    public void StorageKeepsGuestChoiceInDataFile()
    {
        var orderId = Guid.NewGuid();
        SelectGuest(orderId, "g-1");
        // Save writes every stored HotelData, including the selected guest, to data.json under the
        // host's data path.
        Storage.Save();
        var saved = JsonConvert.DeserializeObject<List<HotelData>>(File.ReadAllText(Path.Combine(host.DataPath, "data.json")));
        Assert.Equal("g-1", saved.Single(d => d.orderId == orderId).Selected.id);

        Storage.RemoveData(orderId);
        Assert.Null(Storage.GetData(orderId));
    }

    [Fact]
    public void DeletedOrderCancelsItsHotelTransactions()
    {
        var order = NewOrder(100);
        var context = new PaymentDataContext();
        SelectGuest(order.Id, "g-1");
        new TravelineCreditPaymentProcessor().Pay(100, order, null, Guid.Empty, null, null, host, null, null, context);
        // The rollback data from Pay is recorded as the order's hotel transaction so that deleting
        // the order has something to cancel.
        Storage.GetData(order.Id).tids = new List<string> { context.GetRollbackData() };

        order.Status = OrderStatus.Deleted;
        // An Updated event for an order in Deleted status cancels its transactions and empties
        // tids. The second cancel below returns false, so the hotel had already cancelled it.
        new IxteTra().OnNext(new EntityChangedEventArgs<IOrder>(EntityEventType.Updated, order));

        Assert.Empty(Storage.GetData(order.Id).tids);
        Assert.False(Ixvinex.Cancel(context.GetRollbackData()));
    }

    [Fact]
    public void SplitOrderCarriesGuestChoiceToNewOrders()
    {
        var order = NewOrder(100);
        var parts = new[] { NewOrder(40).Id, NewOrder(60).Id };
        SelectGuest(order.Id, "g-1");

        // The split handler is private and is called by reflection with the notification's tuple.
        // The original order's data is removed, and each new order gets guest g-1 and the
        // point-of-sale name Бар.
        typeof(IxteTra).GetMethod("OrderSplittedByCashRegisters", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(new IxteTra(), new object[] { ((IOrder)order, parts, (Resto.Front.Api.Data.Security.IUser)null) });

        Assert.Null(Storage.GetData(order.Id));
        Assert.All(parts, id => Assert.Equal(("g-1", "Бар"), (Storage.GetData(id).Selected.id, Storage.GetData(id).PosName)));
    }
}
