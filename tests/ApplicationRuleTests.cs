/*
 * Tests the 2Checkout plugin's rules through its application classes, using a fake API, an
 * in-memory plugin store and a fake shop. Each test builds its own store and fake API, so no state
 * carries over between tests. The helpers at the end wire the refund classes and the paid-order
 * reader to the same store. That lets a test check the store after a call and see what the code
 * kept.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Tests;

/// <summary>The rules of status reading, paid orders, the refund journal and the settings.</summary>
public sealed class ApplicationRuleTests
{
    /// <summary>
    /// The payment every test expects: reference hostpanel-A, merchant M, test mode, and USD paired
    /// with the numeric code 840.
    /// </summary>
    private static readonly TwoCheckoutExpectation Expected =
        new("hostpanel-A", "M", TwoCheckoutMode.Test, [new("USD", "840")]);

    /// <summary>
    /// Builds an order whose defaults match Expected, so each case changes just the one field it
    /// tests; the amount 10m shows up as 1000 minor units in an authentic reading.
    /// </summary>
    private static TwoCheckoutOrder Order(string status, string refNo = "7", string reference = "hostpanel-A",
        string merchant = "M", string currency = "USD", bool test = true) =>
        new(refNo, reference, status, merchant, currency, 10m, test);

    [Fact]
    public void Status_mapping_trusts_one_complete_order_of_this_payment_only()
    {
        // Keeps only the status part of the reading; the untrusted cases below compare the whole
        // reading instead.
        GatewayPaymentStatus Map(params TwoCheckoutOrder[] orders) => TwoCheckoutOrderStatusMapper.Map(orders, Expected).Status;

        // With no orders the payment is still awaited, and every detail is null.
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Awaiting, null, null, null, null), Map());
        // A cancelled order plus a refunded one reads Unexpected, and the reported status is
        // REFUND rather than CANCELED.
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Unexpected, null, "REFUND", null, null),
            Map(Order("CANCELED"), Order("REFUND")));
        // A pending order next to a cancelled one keeps the payment awaited rather than
        // unexpected.
        Assert.Equal(GatewayPaymentState.Awaiting, Map(Order("CANCELED"), Order("PENDING")).State);
        // A refund of another order number, 6, does not spoil the complete order 7, which reads
        // Authentic with 10m as 1000 and currency 840.
        Assert.Equal(new GatewayPaymentStatus(GatewayPaymentState.Authentic, "7", "COMPLETE", 1000, "840"),
            Map(Order("REFUND", "6"), Order("COMPLETE")));
        // Each case breaks one rule: two complete orders (7 and 8), a foreign merchant, a live
        // order in test mode, a currency not in Expected, or another reference.
        foreach (var untrusted in new[]
        {
            [Order("COMPLETE"), Order("COMPLETE", "8")], [Order("COMPLETE", merchant: "N")],
            [Order("COMPLETE", test: false)], [Order("COMPLETE", currency: "EUR")], new[] { Order("COMPLETE", reference: "hostpanel-B") },
        })
        {
            // An untrusted complete order never counts as paid: the payment stays Awaiting, the
            // raw COMPLETE is kept, and the second value is true.
            Assert.Equal(new TwoCheckoutStatusReading(
                new GatewayPaymentStatus(GatewayPaymentState.Awaiting, null, "COMPLETE", null, null), true),
                TwoCheckoutOrderStatusMapper.Map(untrusted, Expected));
        }
    }

    [Fact]
    public async Task Paid_orders_fall_back_to_the_kept_number_and_read_cancelled_only_with_one()
    {
        var store = new InMemoryPluginStore();
        var paidOrders = PaidOrders(store);
        var api = new FakeApi();
        api.Searchable.Add(Order("REFUND"));

        // A refunded order found only by search reads Unexpected, not Cancelled.
        Assert.Equal(GatewayPaymentState.Unexpected, (await paidOrders.ReadAsync(api, Expected, default)).Status.State);

        api.Searchable.Clear();
        api.ByNumber.Add(Order("COMPLETE"));
        // Keeps order number 7 under the key for reference hostpanel-A, so the reader can look the
        // order up by number once search finds nothing.
        await store.SetAsync("order:hostpanel-A", "7", default);
        Assert.Equal(GatewayPaymentState.Authentic, (await paidOrders.ReadAsync(api, Expected, default)).Status.State);

        api.ByNumber[0] = Order("REFUND");
        // The same REFUND status reads Cancelled when it comes through the kept number, unlike the
        // search case above.
        Assert.Equal(GatewayPaymentState.Cancelled, (await paidOrders.ReadAsync(api, Expected, default)).Status.State);
    }

    [Fact]
    public async Task Paid_orders_keep_the_number_of_a_paid_order_and_ignore_one_of_another_reference()
    {
        var store = new InMemoryPluginStore();
        var paidOrders = PaidOrders(store);
        var api = new FakeApi();
        api.Searchable.Add(Order("COMPLETE"));
        api.ByNumber.Add(Order("COMPLETE", "9", reference: "hostpanel-B"));

        await paidOrders.ReadAsync(api, Expected, default);

        // Reading a complete order found by search keeps its number, 7, under the reference key.
        Assert.Equal("7", await store.GetAsync("order:hostpanel-A", default));
        // An argument of x still yields order 7, while 9 yields null, because order 9 carries
        // reference hostpanel-B.
        Assert.Equal("7", (await paidOrders.FindAsync(api, Expected, "x", default))?.RefNo);
        Assert.Null(await paidOrders.FindAsync(api, Expected, "9", default));
    }

    [Fact]
    public void Refund_journal_reads_each_form_it_writes_and_refuses_any_other()
    {
        Assert.Null(TwoCheckoutRefundJournal.Read(null));
        // Each form the journal writes reads back as the same progress, amount, attempt and refund
        // reference.
        Assert.Equal(new TwoCheckoutRefundEntry(TwoCheckoutRefundProgress.Started, 1500, 2, null),
            TwoCheckoutRefundJournal.Read(TwoCheckoutRefundJournal.Started(1500, 2)));
        Assert.Equal(new TwoCheckoutRefundEntry(TwoCheckoutRefundProgress.Refused, 1, 1, null),
            TwoCheckoutRefundJournal.Read(TwoCheckoutRefundJournal.Refused(1, 1)));
        Assert.Equal(new TwoCheckoutRefundEntry(TwoCheckoutRefundProgress.Done, 1500, 2, "A;B"),
            TwoCheckoutRefundJournal.Read(TwoCheckoutRefundJournal.Done(1500, 2, "A;B")));
        // Rejected entries: empty text, attempt zero, a negative amount, an extra field, done with
        // an empty reference, and an unknown progress word.
        foreach (var foreign in new[] { "", "started;1500;0", "started;-5;1", "started;1;1;x", "done;1;1;", "paid;1;1" })
        {
            Assert.Throws<InvalidOperationException>(() => TwoCheckoutRefundJournal.Read(foreign));
        }

        // Released entries are name@attempt pairs split by commas or newlines; r@12 releases only
        // attempt 12 of r, and null releases nothing.
        Assert.True(TwoCheckoutRefundJournal.IsReleased("a@1, r@12\nb@2", "r", 12));
        Assert.False(TwoCheckoutRefundJournal.IsReleased("r@12", "r", 1));
        Assert.False(TwoCheckoutRefundJournal.IsReleased(null, "r", 1));
    }

    [Fact]
    public async Task Refunds_record_a_refusal_and_send_a_later_attempt()
    {
        var (refunds, store, api) = Refunds();
        api.RefundFailure = new TwoCheckoutApiException(TwoCheckoutFailureKind.Refused, System.Net.HttpStatusCode.BadRequest, "no");

        // A refused refund is recorded as Refused with amount 500 as attempt 1, and the exception
        // still reaches the caller.
        await Assert.ThrowsAsync<TwoCheckoutApiException>(() => refunds.RefundAsync(api, Terms(500), "r", default));
        var refused = TwoCheckoutRefundJournal.Read(await store.GetAsync(TwoCheckoutRefundJournal.KeyFor("r"), default));
        api.RefundFailure = null;
        // After a refusal, a new refund of 400 is sent as attempt 2. It is journalled as Done with
        // reference 7-r, which is the order number, a dash and the refund key.
        var reference = await refunds.RefundAsync(api, Terms(400), "r", default);

        Assert.Equal(new TwoCheckoutRefundEntry(TwoCheckoutRefundProgress.Refused, 500, 1, null), refused);
        Assert.Equal("7-r", reference);
        Assert.Equal(new TwoCheckoutRefundEntry(TwoCheckoutRefundProgress.Done, 400, 2, "7-r"),
            TwoCheckoutRefundJournal.Read(await store.GetAsync(TwoCheckoutRefundJournal.KeyFor("r"), default)));
    }

    [Fact]
    public async Task Refunds_hold_an_unclear_attempt_until_its_entry_is_released()
    {
        var (refunds, _, api) = Refunds();
        // A timeout gives no clear answer, so the attempt may have gone through.
        api.RefundFailure = new TwoCheckoutApiException(TwoCheckoutFailureKind.Timeout, null, "no answer");
        await Assert.ThrowsAsync<TwoCheckoutApiException>(() => refunds.RefundAsync(api, Terms(500), "r", default));
        api.RefundFailure = null;

        // Releasing r@2 does not cover the unclear attempt 1, so the refund is held and the
        // message names the entry that would release it.
        var held = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            refunds.RefundAsync(api, Terms(500, "r@2"), "r", default));
        var released = await refunds.RefundAsync(api, Terms(500, "r@1"), "r", default);

        Assert.Contains("'r@1'", held.Message);
        // Once r@1 is released the refund goes through, and the fake API has counted one refund.
        Assert.Equal(("7-r", 1), (released, api.Refunds));
    }

    [Fact]
    public async Task Refunds_are_not_sent_when_the_store_is_full()
    {
        // A store with capacity 0 cannot take the journal entry.
        var (refunds, _, api) = Refunds(new InMemoryPluginStore(capacity: 0));

        var full = await Assert.ThrowsAsync<InvalidOperationException>(() => refunds.RefundAsync(api, Terms(500), "r", default));

        Assert.StartsWith("2Checkout: the plugin store is full, so the refund is not sent.", full.Message);
        // The refund fails before any request is sent, so the fake API counted none.
        Assert.Equal(0, api.Refunds);
    }

    [Fact]
    public async Task Health_reports_broken_settings_as_errors()
    {
        using var shop = new Shop();
        foreach (var (key, value) in new[]
        {
            ("merchant_code", null), ("merchant_code", "bad code"), ("mode", "staging"), ("mode", null),
            ("currency", "XXX"), ("additional_currencies", "EUR,XXX"), ("secret_key", null),
        })
        {
            // Each setting is restored after its check, so only one setting is broken at a time.
            var before = shop.Settings[key];
            shop.Settings[key] = value;
            var report = await shop.Gateway().GetStatusAsync(default);
            shop.Settings[key] = before;

            Assert.Equal(PluginHealth.Error, report.Health);
        }

        // Without secret_word, creating a payment throws; the health report is not checked for
        // this case.
        shop.Settings.Remove("secret_word");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            shop.Gateway().CreatePaymentAsync(Shop.Invoice("INV-1", 100), default));
    }

    [Fact]
    public async Task Payments_charge_in_the_invoice_currency_or_the_configured_one_and_no_other()
    {
        using var shop = new Shop();
        var gateway = shop.Gateway();

        var configured = await gateway.CreatePaymentAsync(Shop.Invoice("INV-1", 100), default);
        var yen = await gateway.CreatePaymentAsync(Shop.Invoice("INV-2", 100, "392"), default);

        // With no invoice currency the configured USD is charged, and 100 minor units are written
        // as 1.00.
        Assert.Contains("currency=USD&price=1.00&", configured.RedirectUrl);
        // Code 392 charges in JPY, and the same 100 minor units are written as 100 with no
        // decimals.
        Assert.Contains("currency=JPY&price=100&", yen.RedirectUrl);
        // A third currency code is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => gateway.CreatePaymentAsync(Shop.Invoice("INV-3", 100, "826"), default));
    }

    private static TwoCheckoutRefundTerms Terms(long amountMinor, string? released = null) =>
        new(Expected, amountMinor, "Other", released, null);

    private static (TwoCheckoutRefunds, IPluginStore, FakeApi) Refunds(IPluginStore? store = null)
    {
        store ??= new InMemoryPluginStore();
        var api = new FakeApi();
        // A searchable complete order 7 gives every refund a paid order to refund against.
        api.Searchable.Add(Order("COMPLETE"));
        // The refund records and the paid orders share the one store, so a test can read the
        // journal back from it.
        return (new TwoCheckoutRefunds(new TwoCheckoutRefundRecords(store), PaidOrders(store), NullLogger.Instance), store, api);
    }

    private static TwoCheckoutPaidOrders PaidOrders(IPluginStore store) =>
        new(new TwoCheckoutOrderLedger(store), NullLogger.Instance);
}
