using System.Net;
using System.Text;
using System.Web;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure.Configuration;
using TwoCheckoutApi;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Tests;

/// <summary>The rules of the API client's paging and failures, and of the IPN answer for a foreign reference.</summary>
public sealed class InfrastructureRuleTests
{
    [Fact]
    public async Task Client_reads_every_page_of_a_search_with_the_mode_test_orders()
    {
        var asked = new List<string>();
        // The handler records the test-order filter and page asked for. It fills page 1 to its
        // Limit but gives page 2 one item, so the client has to stop at a short page.
        var client = Client(request =>
        {
            var query = HttpUtility.ParseQueryString(request.RequestUri!.Query);
            asked.Add($"{query["IncludeTestOrders"]} {query["Page"]}");
            var count = query["Page"] == "1" ? int.Parse(query["Limit"]!) : 1;
            var items = string.Join(",", Enumerable.Repeat("{\"RefNo\":\"1\",\"Status\":\"COMPLETE\"}", count));
            return Json(HttpStatusCode.OK, $"{{\"Items\":[{items}],\"Pagination\":{{\"Count\":{count}}}}}");
        });

        // Finding 51 orders means the limit is 50: one full first page plus one order.
        var found = await client.FindOrdersAsync("hostpanel-A", TwoCheckoutMode.Test, default);
        await client.FindOrdersAsync("hostpanel-A", TwoCheckoutMode.Live, default);

        Assert.Equal(51, found.Count);
        // Test mode asks for test orders only and live mode excludes them; each search stops after
        // page 2.
        Assert.Equal(["ONLY 1", "ONLY 2", "NO 1", "NO 2"], asked);
    }

    [Fact]
    public async Task Client_tells_a_refusal_from_a_failure_that_may_have_done_something()
    {
        // Every failure comes from the same refund call, so only the answer varies between cases.
        async Task<TwoCheckoutApiException> Failure(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
            await Assert.ThrowsAsync<TwoCheckoutApiException>(() =>
                Client(answer).RefundOrderAsync("7", 100, new("USD", "840"), "Other", default));

        // A 400 with a well-formed error code is a definite refusal that quotes the code.
        var quoted = await Failure(_ => Json(HttpStatusCode.BadRequest, "{\"error_code\":\"INVALID_AMOUNT\"}"));
        // A 409 whose code contains a newline is still a refusal, but the code fails the
        // error-code form and is left out of the message.
        var unquoted = await Failure(_ => Json(HttpStatusCode.Conflict, "{\"error_code\":\"bad\\ncode\"}"));
        // A 5xx, an unreadable 200 and a transport error are each given their own kind, and none
        // counts as a definite refusal.
        var server = await Failure(_ => Json(HttpStatusCode.BadGateway, "<html>"));
        var unreadable = await Failure(_ => Json(HttpStatusCode.OK, "<html>"));
        var unreachable = await Failure(_ => throw new HttpRequestException("reset"));

        Assert.Equal((true, "2Checkout answered 400 (INVALID_AMOUNT)."), (quoted.IsDefiniteRefusal, quoted.Message));
        Assert.Equal((true, "2Checkout answered 409."), (unquoted.IsDefiniteRefusal, unquoted.Message));
        Assert.Equal((TwoCheckoutFailureKind.ServerError, false), (server.Kind, server.IsDefiniteRefusal));
        Assert.Equal((TwoCheckoutFailureKind.Unreadable, false), (unreadable.Kind, unreadable.IsDefiniteRefusal));
        Assert.Equal((TwoCheckoutFailureKind.Unreachable, false), (unreachable.Kind, unreachable.IsDefiniteRefusal));
        // For an order read, 404 gives null rather than throwing.
        Assert.Null(await Client(_ => Json(HttpStatusCode.NotFound, "{}")).GetOrderAsync("7", default));
    }

    [Fact]
    public async Task Ipn_with_a_reference_not_of_the_plugins_form_is_acknowledged_without_a_read()
    {
        using var shop = new Shop();
        var host = new RecordingHost();
        // Signed with the shop's secret key over the two fields in body order: the 14-character
        // IPN date, then the 7-character reference.
        var body = "IPN_DATE=20260101000000&REFNOEXT=other-1&SIGNATURE_SHA2_256=" +
            TwoCheckoutStandIn.Hmac(Shop.SecretKey, "1420260101000000" + "7other-1");

        // The fixed clock pins the answer date to 03:04:05 UTC on that day.
        var reply = await shop.Gateway(new FixedTime(new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.Zero)))
            .HandleAsync(new PluginCall(PluginArea.IpnCallback, Encoding.UTF8.GetBytes(body), host), default);

        Assert.Equal(200, reply.Status);
        Assert.StartsWith("<sig algo=\"sha256\" date=\"20260102030405\">", Encoding.UTF8.GetString(reply.Body));
        // The reference lacks the plugin prefix, so the IPN is acknowledged but the host is not
        // asked to read anything.
        Assert.Empty(host.Reads);
    }

    /// <summary>
    /// Labels the body as JSON whatever it contains, so only the status and text vary between
    /// cases.
    /// </summary>
    private static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Built with merchant "M", key "key", the real clock and a null logger.
    /// </summary>
    private static TwoCheckoutApiClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new HttpClient(new Answering(answer)), new TwoCheckoutClientOptions("M", "key"), TimeProvider.System,
            NullLogger.Instance);

    /// <summary>
    /// Answers each request synchronously from the given function; an exception thrown there comes
    /// out of the client's send.
    /// </summary>
    private sealed class Answering(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(answer(request));
    }
}
