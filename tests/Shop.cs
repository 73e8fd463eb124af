using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;
using TwoCheckoutApi;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Tests;

/// <summary>A merchant's shop: the 2Checkout stand-in on loopback and the gateway built as the host builds it.</summary>
internal sealed class Shop : IDisposable
{
    public const string Merchant = "TESTSHOP";
    public const string SecretKey = "test-secret-key";
    public const string SecretWord = "test-secret-word";

    private readonly Uri _root;

    public Shop()
    {
        // Property initializers run before the constructor body, so TwoCheckout already exists
        // here.
        _root = TwoCheckout.Start();
        // The trailing slash keeps relative API paths under rest/6.0/.
        Http = new HttpClient { BaseAddress = new Uri(_root, "rest/6.0/") };
    }

    public TwoCheckoutStandIn TwoCheckout { get; } = new(Merchant, SecretKey, SecretWord);

    public HttpClient Http { get; }

    /// <summary>
    /// A test may supply its own store through init; every gateway this shop builds uses it.
    /// </summary>
    public IPluginStore Store { get; init; } = new InMemoryPluginStore();

    /// <summary>
    /// Defaults: test mode, USD as the charging currency, and EUR and JPY as extras.
    /// </summary>
    public Dictionary<string, string?> Settings { get; } = new()
    {
        ["merchant_code"] = Merchant,
        ["secret_key"] = SecretKey,
        ["secret_word"] = SecretWord,
        ["mode"] = "test",
        ["currency"] = "USD",
        ["additional_currencies"] = "EUR, JPY",
    };

    public static PaymentInstruction Invoice(string order, long amountMinor, string? currency = null,
        string returnUrl = "https://panel.example/return") =>
        new(order, amountMinor, currency, "Hosting " + order, returnUrl);

    /// <summary>
    /// Keys go under "Plugins:2checkout:" so the gateway reads them as it would host configuration;
    /// the real clock is used unless a test passes one.
    /// </summary>
    public TwoCheckoutPaymentGateway Gateway(TimeProvider? time = null) => new(
        new ConfigurationBuilder().AddInMemoryCollection(
            Settings.Select(s => KeyValuePair.Create("Plugins:2checkout:" + s.Key, s.Value))).Build(),
        NullLogger<TwoCheckoutPaymentGateway>.Instance, Http, Store, time ?? TimeProvider.System);

    /// <summary>The buyer opens a buy link on the stand-in.</summary>
    public Task<HttpResponseMessage> OpenAsync(string link) =>
        Http.GetAsync(new Uri(_root, "checkout/buy/" + new Uri(link).Query));

    /// <summary>Starts a payment and pays it; returns the gateway order id.</summary>
    public async Task<string> PayAsync(string order, long amountMinor, string? currency = null)
    {
        // A fresh gateway, sharing this shop's Http and Store.
        var session = await Gateway().CreatePaymentAsync(Invoice(order, amountMinor, currency), default);
        (await OpenAsync(session.RedirectUrl)).EnsureSuccessStatusCode();
        // This is the external reference that tests later pass to status and refund calls.
        return session.GatewayOrderId;
    }

    public void Dispose()
    {
        Http.Dispose();
        TwoCheckout.Dispose();
    }
}

/// <summary>The host's payment services, noting each order it is asked to read again.</summary>
internal sealed class RecordingHost : IPluginHostPaymentApi
{
    /// <summary>
    /// Each external reference the gateway asked the host to read, in order.
    /// </summary>
    public List<string> Reads { get; } = [];

    public Task RequestOrderReadAsync(string externalReference, CancellationToken ct)
    {
        Reads.Add(externalReference);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Only the current UTC time is fixed; nothing else is overridden.
/// </summary>
internal sealed class FixedTime(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

/// <summary>2Checkout as the application layer sees it, with orders found by search and by number set apart.</summary>
internal sealed class FakeApi : ITwoCheckoutApi
{
    /// <summary>
    /// Orders that FindOrdersAsync can return; GetOrderAsync also looks here after ByNumber.
    /// </summary>
    public List<TwoCheckoutOrder> Searchable { get; } = [];

    public List<TwoCheckoutOrder> ByNumber { get; } = [];

    public Exception? RefundFailure { get; set; }

    public int Refunds { get; private set; }

    /// <summary>
    /// Matches on external reference only and ignores the mode.
    /// </summary>
    public Task<IReadOnlyList<TwoCheckoutOrder>> FindOrdersAsync(string externalReference, TwoCheckoutMode mode, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<TwoCheckoutOrder>>(Searchable.Where(o => o.ExternalReference == externalReference).ToList());

    /// <summary>
    /// ByNumber is searched before Searchable, so an order in both comes from ByNumber.
    /// </summary>
    public Task<TwoCheckoutOrder?> GetOrderAsync(string refNo, CancellationToken ct) =>
        Task.FromResult(ByNumber.Concat(Searchable).FirstOrDefault(o => o.RefNo == refNo));

    public Task RefundOrderAsync(string refNo, long amountMinor, TwoCheckoutCurrency currency, string reason, CancellationToken ct)
    {
        // A set failure is thrown on every refund, and nothing is counted.
        if (RefundFailure is not null)
        {
            throw RefundFailure;
        }

        // Counts only refunds that succeed.
        Refunds++;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Credentials always pass.
    /// </summary>
    public Task CheckCredentialsAsync(CancellationToken ct) => Task.CompletedTask;
}
