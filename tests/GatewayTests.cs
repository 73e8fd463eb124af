using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Exceptions;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Tests;

/// <summary>What the host asks of the gateway, through the gateway as the host builds it, against the 2Checkout stand-in.</summary>
public sealed class GatewayTests
{
    [Fact]
    public async Task Start_a_payment_signs_the_buy_link_and_refuses_a_plain_return_url()
    {
        using var shop = new Shop();
        var gateway = shop.Gateway();

        // 1250 minor in "978" is 12.50 euro.
        var session = await gateway.CreatePaymentAsync(Shop.Invoice("INV-1", 1250, "978"), default);

        // The gateway order id is the external reference: the plugin prefix plus the invoice
        // number.
        Assert.Equal("hostpanel-INV-1", session.GatewayOrderId);
        Assert.Equal(HttpStatusCode.OK, (await shop.OpenAsync(session.RedirectUrl)).StatusCode);
        var order = Assert.Single(shop.TwoCheckout.Orders);
        Assert.Equal(("EUR", 12.50m, true, "hostpanel-INV-1"),
            (order.Currency, order.NetDiscountedPrice, order.TestOrder, order.ExternalReference));
        var altered = session.RedirectUrl.Replace("price=12.50", "price=1.00");
        Assert.Equal(HttpStatusCode.Forbidden, (await shop.OpenAsync(altered)).StatusCode);
        // A return URL over plain http is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            gateway.CreatePaymentAsync(Shop.Invoice("INV-1", 1250, returnUrl: "http://panel.example/return"), default));
    }

    [Fact]
    public async Task Read_a_payment_status_is_authentic_once_paid_and_cancelled_once_refunded()
    {
        using var shop = new Shop();
        var id = await shop.PayAsync("INV-2", 1999);
        var gateway = shop.Gateway();

        // Status is read once before and once after a full refund of the 1999 paid.
        var paid = await gateway.GetStatusAsync(id, default);
        await gateway.RefundAsync(id, 1999, default);
        var refunded = await gateway.GetStatusAsync(id, default);

        // The invoice names no currency, so the payment is in the configured default, USD, numeric
        // 840.
        Assert.Equal(
            new GatewayPaymentStatus(GatewayPaymentState.Authentic, shop.TwoCheckout.Orders[0].RefNo, "COMPLETE", 1999, "840"),
            paid);
        // A fully refunded order reads as Cancelled.
        Assert.Equal(GatewayPaymentState.Cancelled, refunded.State);
    }

    [Fact]
    public async Task Refund_a_payment_is_taken_and_refused_past_what_was_paid()
    {
        using var shop = new Shop();
        var id = await shop.PayAsync("INV-3", 1000);
        var gateway = shop.Gateway();

        // 400 of 1000 is taken. Another 700 would exceed the 600 left, and 2Checkout's refusal
        // surfaces as TwoCheckoutApiException.
        var reference = await gateway.RefundAsync(id, 400, default);
        var refusal = await Assert.ThrowsAsync<TwoCheckoutApiException>(() => gateway.RefundAsync(id, 700, default));

        // Without a refund id, the reference is the 2Checkout order number, a dash and a suffix.
        Assert.StartsWith(shop.TwoCheckout.Orders[0].RefNo + "-", reference);
        Assert.Equal(4.00m, shop.TwoCheckout.Orders[0].Refunded);
        // The refusal is marked definite, as opposed to a failure whose outcome is unknown.
        Assert.True(refusal.IsDefiniteRefusal);
    }

    [Fact]
    public async Task Refund_once_per_refund_id_answers_a_retry_alike_and_refuses_another_amount()
    {
        using var shop = new Shop();
        var id = await shop.PayAsync("INV-4", 1000);
        var euros = await shop.PayAsync("INV-4E", 1000, "978");
        var gateway = shop.Gateway();

        var first = await gateway.RefundAsync(new RefundInstruction("r-1", id, 500), default);
        // A retry with the same refund id and amount returns the first reference. The refunded
        // total of 5.00 shows that only one refund went through.
        var retry = await gateway.RefundAsync(new RefundInstruction("r-1", id, 500), default);
        var inEuros = await gateway.RefundAsync(new RefundInstruction("e-1", euros, 500, Currency: "978"), default);

        Assert.Equal(first, retry);
        Assert.Equal(5.00m, shop.TwoCheckout.Orders[0].Refunded);
        // Reusing "r-1" for a different amount throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            gateway.RefundAsync(new RefundInstruction("r-1", id, 600), default));
        // With a refund id, the reference is the order number, a dash, and that id.
        Assert.Equal(shop.TwoCheckout.Orders[1].RefNo + "-e-1", inEuros);
        // An instruction that names no currency is refused against the euro order.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            gateway.RefundAsync(new RefundInstruction("e-2", euros, 500), default));
    }

    [Fact]
    public async Task Answer_the_ipn_acknowledges_a_signed_one_and_refuses_the_rest()
    {
        using var shop = new Shop();
        var id = await shop.PayAsync("INV-5", 1000);
        var body = await shop.Http.GetByteArrayAsync(new Uri(shop.Http.BaseAddress!, "/ipn/" + shop.TwoCheckout.Orders[0].RefNo));
        var host = new RecordingHost();
        var gateway = shop.Gateway();

        // All three calls share one RecordingHost, so Reads shows which of them asked the host to
        // read an order.
        var signed = await gateway.HandleAsync(new PluginCall(PluginArea.IpnCallback, body, host), default);
        var forged = await gateway.HandleAsync(
            new PluginCall(PluginArea.IpnCallback, Encoding.UTF8.GetBytes("REFNOEXT=hostpanel-X&SIGNATURE_SHA2_256=00"), host), default);
        var elsewhere = await gateway.HandleAsync(new PluginCall(PluginArea.Admin, body, host), default);

        Assert.Equal(200, signed.Status);
        Assert.StartsWith("<sig algo=\"sha256\" date=\"", Encoding.UTF8.GetString(signed.Body));
        // Only the signed call led to a read, of the paid order's id; the forged call and the
        // admin-area call did not.
        Assert.Equal([id], host.Reads);
        // A bad signature gets 403 and the EPAYMENT error body.
        Assert.Equal((403, "<EPAYMENT>Error. Cannot verify signature.</EPAYMENT>"), (forged.Status, Encoding.UTF8.GetString(forged.Body)));
        // The gateway answers only in the IPN callback area.
        Assert.Equal(403, elsewhere.Status);
        Assert.Contains("twocheckout_callback_only", Encoding.UTF8.GetString(elsewhere.Body));
    }

    [Fact]
    public async Task Report_health_is_healthy_with_the_right_key_error_with_a_wrong_one_and_warning_without_secret_word()
    {
        using var shop = new Shop();
        // Each call builds a new gateway that reads Settings as they stand, so the edits in
        // between take effect.
        var healthy = await shop.Gateway().GetStatusAsync(default);
        // A blank secret word lowers health to a warning. A wrong key makes the credential check
        // fail, which reports an error.
        shop.Settings["secret_word"] = " ";
        var warning = await shop.Gateway().GetStatusAsync(default);
        shop.Settings["secret_key"] = "wrong-key";
        var error = await shop.Gateway().GetStatusAsync(default);

        Assert.Equal(PluginHealth.Healthy, healthy.Health);
        Assert.Equal(PluginHealth.Warning, warning.Health);
        Assert.Equal(("2Checkout refused the merchant code or the secret key.", PluginHealth.Error), (error.Message, error.Health));
    }

    [Fact]
    public void Say_which_currencies_it_charges_in()
    {
        using var shop = new Shop();
        var gateway = shop.Gateway();

        // "USD" resolves to 840, while EUR and JPY come from the additional currencies; 826 is in
        // neither setting.
        Assert.Equal("840", gateway.CurrencyCode);
        Assert.True(gateway.AcceptsCurrency("978"));
        Assert.True(gateway.AcceptsCurrency("392"));
        Assert.False(gateway.AcceptsCurrency("826"));
    }
}
