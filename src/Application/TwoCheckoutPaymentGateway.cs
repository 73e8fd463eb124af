using System.Net;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Lifecycle;
using Hostpanel.Sdk.Plugins.Payment;
using Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

/// <summary>
/// A payment gateway plugin that sends the buyer to a 2Checkout buy link,
/// reads back the status of the order, refunds through 2Checkout's API and
/// answers 2Checkout's instant payment notifications.
/// </summary>
public sealed class TwoCheckoutPaymentGateway : PaymentGatewayBase, IPaymentPlugin, IPluginStatus, IPluginEndpoints
{
    /// <summary>The identifier under which the host loads this plugin.</summary>
    public const string PluginId = "2checkout";

    private readonly ILogger<TwoCheckoutPaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly TwoCheckoutPaidOrders _paidOrders;
    private readonly TwoCheckoutRefunds _refunds;
    private readonly TwoCheckoutIpnEndpoint _ipn;
    private readonly TimeProvider _time;

    /// <summary>The reason of the refund, used when the plugin has none of its own.</summary>
    private const string DefaultRefundReason = "Other";

    /// <summary>The name of the only endpoint this plugin answers.</summary>
    private const string CallbackOnlyCode = "twocheckout_callback_only";

    private const string TestModeName = "test";
    private const string LiveModeName = "live";

    /// <summary>Builds the plugin with the host's configuration, logging and HTTP client.</summary>
    public TwoCheckoutPaymentGateway(IConfiguration configuration, ILogger<TwoCheckoutPaymentGateway> logger,
        IHttpClientFactory httpClientFactory, IPluginStore store)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId), store, TimeProvider.System)
    {
    }

    /// <summary>
    /// Takes the HTTP client and the clock as given, so both can be swapped. The public constructor
    /// passes a client named after PluginId and the system clock.
    /// </summary>
    internal TwoCheckoutPaymentGateway(IConfiguration configuration, ILogger<TwoCheckoutPaymentGateway> logger,
        HttpClient httpClient, IPluginStore store, TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        _time = time;
        // The paid-order ledger and the refund records both keep their entries in the same plugin
        // store.
        _paidOrders = new TwoCheckoutPaidOrders(new TwoCheckoutOrderLedger(store), logger);
        // Built after _paidOrders because it receives that instance; in the other order it would
        // get null.
        _refunds = new TwoCheckoutRefunds(new TwoCheckoutRefundRecords(store), _paidOrders, logger);
        _ipn = new TwoCheckoutIpnEndpoint(time, logger);
    }

    /// <summary>
    /// The ISO 4217 numeric code of the configured currency this plugin charges in.
    /// </summary>
    public string CurrencyCode => ConfiguredCurrency().Numeric;

    /// <summary>
    /// Whether this plugin charges in the given currency.
    /// </summary>
    public bool AcceptsCurrency(string currencyNumeric) =>
        AcceptedCurrencies().Any(c => string.Equals(c.Numeric, currencyNumeric, StringComparison.Ordinal));

    /// <summary>
    /// Builds the 2Checkout buy link the browser is sent to.
    /// </summary>
    /// <remarks>
    /// The reference sent with the buy link is derived from the hosting order
    /// (<see cref="TwoCheckoutIdentifiers.ExternalReferenceFor"/>) and is returned
    /// as the gateway's order id.
    /// </remarks>
    public Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);

        // A relative, http or unparsable return URL is refused before any link is built or signed.
        if (!(Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUri) &&
              returnUri.Scheme == Uri.UriSchemeHttps))
        {
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));
        }

        // This reference is handed back as the gateway order id. Status and refund calls pass it
        // back to Expect, so the order 2Checkout reports must carry the same value.
        var reference = TwoCheckoutIdentifiers.ExternalReferenceFor(instruction.OrderNumber);
        // The secret word signs the link and is required only here. A missing one stops new
        // payments, but not status reads or refunds.
        var link = TwoCheckoutBuyLinks.Create(new TwoCheckoutBuyLink(
            MerchantCode: ConfiguredMerchantCode(),
            Currency: ChargeCurrency(instruction),
            AmountMinor: instruction.AmountMinor,
            ProductName: TwoCheckoutProductNames.For(instruction.Description, instruction.OrderNumber),
            ExternalReference: reference,
            ReturnUrl: instruction.ReturnUrl,
            Mode: ConfiguredMode(),
            PayerEmail: instruction.PayerEmail,
            Language: instruction.Language,
            PayerName: instruction.PayerName,
            PayerPhone: instruction.PayerPhone,
            BillingCountry: instruction.BillingCountry), Require("secret_word"));
        // No request goes to 2Checkout here, so the result is already complete and ct is not used.
        return Task.FromResult(new PaymentSession(reference, link));
    }

    /// <summary>
    /// Reads the order 2Checkout knows by this reference and reads its status.
    /// </summary>
    /// <remarks>
    /// A complete order that does not check out against what was expected is
    /// logged and left pending.
    /// </remarks>
    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        // Any accepted currency is expected here, while a refund expects exactly one.
        var reading = await _paidOrders.ReadAsync(CreateClient(), Expect(gatewayOrderId, AcceptedCurrencies()), ct);
        if (reading.PaidAnswerUnusable)
        {
            _logger.LogWarning("2Checkout reports a complete order for {Reference}, but it does not check out " +
                "(reference, merchant, test or real order, currency or amount) or more than one is complete, " +
                "so it is kept pending", gatewayOrderId);
        }

        return reading.Status;
    }

    /// <summary>
    /// Reports whether 2Checkout accepts the merchant code and the secret key,
    /// and whether the buy link secret word is saved.
    /// </summary>
    public async Task<PluginStatusReport> GetStatusAsync(CancellationToken ct)
    {
        // Only an InvalidOperationException from these reads becomes an Error report; anything
        // else passes to the caller.
        ITwoCheckoutApi client;
        try
        {
            // A broken configuration is reported as such, before 2Checkout is asked.
            ConfiguredMode();
            AcceptedCurrencies();
            client = CreateClient();
        }
        catch (InvalidOperationException failure)
        {
            return new PluginStatusReport(PluginHealth.Error, failure.Message);
        }

        try
        {
            // Only a TwoCheckoutApiException is turned into a report; other exceptions pass on.
            await client.CheckCredentialsAsync(ct);
        }
        catch (TwoCheckoutApiException failure) when (IsRefusedCredentials(failure))
        {
            return new PluginStatusReport(PluginHealth.Error, "2Checkout refused the merchant code or the secret key.");
        }
        catch (TwoCheckoutApiException failure)
        {
            return new PluginStatusReport(PluginHealth.Error, "2Checkout could not be asked: " + failure.Message);
        }

        // Read with GetConfig, not Require, so a blank secret word gives a Warning instead of
        // throwing.
        return string.IsNullOrWhiteSpace(GetConfig("secret_word"))
            ? new PluginStatusReport(PluginHealth.Warning,
                "The secret key works, but the buy link secret word is not saved, " +
                "so payments cannot be started.")
            : new PluginStatusReport(PluginHealth.Healthy,
                "2Checkout accepted the merchant code and the secret key.");
    }

    /// <summary>
    /// A refusal with any other status, such as 400, is reported as 2Checkout not being asked, not
    /// as bad credentials.
    /// </summary>
    private static bool IsRefusedCredentials(TwoCheckoutApiException failure) =>
        failure is { Kind: TwoCheckoutFailureKind.Refused, HttpStatus: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden };

    /// <summary>
    /// Refunds the whole or part of a payment through 2Checkout's Refund API.
    /// </summary>
    /// <remarks>
    /// The refund path without a refund id, made in the configured currency.
    /// The amount must be positive.
    /// </remarks>
    public async Task<string?> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct)
    {
        // No journal guards this path, so each call that passes validation sends its own refund.
        ValidateRefund(gatewayOrderId, amountMinor);

        // Always the configured currency, even for a payment made in an additional one.
        var terms = RefundTermsFor(gatewayOrderId, amountMinor, ConfiguredCurrency());
        return await _refunds.RefundAsync(CreateClient(), terms, ct);
    }

    /// <summary>
    /// Refunds the amount a refund names, in the currency it is in, through
    /// 2Checkout's Refund API, once per refund id.
    /// </summary>
    /// <remarks>
    /// Each attempt is recorded under the refund id, so a retry of a refund that
    /// is done returns its reference again, and an attempt that may have reached
    /// 2Checkout is not sent again until an administrator releases it.
    /// </remarks>
    public async Task<string?> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // The refund id is the journal key, so it must not be blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(instruction.RefundId);
        ValidateRefund(instruction.GatewayOrderId, instruction.AmountMinor);

        // The host's transaction id goes to the order lookup as refNo. The path without a refund
        // id passes null.
        var terms = RefundTermsFor(
            instruction.GatewayOrderId, instruction.AmountMinor, RefundCurrency(instruction),
            instruction.TransactionId);
        return await _refunds.RefundAsync(CreateClient(), terms, instruction.RefundId, ct);
    }

    /// <summary>
    /// Hears from 2Checkout.
    /// </summary>
    /// <remarks>
    /// Only the instant payment notification callback is answered; any other
    /// call is refused.
    /// </remarks>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);

        // secret_key is read only for the callback. A missing one throws here rather than
        // producing a reply.
        return call.Area switch
        {
            PluginArea.IpnCallback => await _ipn.HandleAsync(call, Require("secret_key"), ct),
            _ => PluginReply.Problem((int)HttpStatusCode.Forbidden, CallbackOnlyCode),
        };
    }

    private static void ValidateRefund(string gatewayOrderId, long amountMinor)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);

        // Zero is refused along with negative amounts.
        if (amountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amountMinor), amountMinor,
                "A refund amount must be positive.");
        }
    }

    /// <summary>
    /// The expectation carries only the refund's one currency. The released entries are passed
    /// untrimmed and may be null.
    /// </summary>
    private TwoCheckoutRefundTerms RefundTermsFor(string gatewayOrderId, long amountMinor,
        TwoCheckoutCurrency currency, string? refNo = null) =>
        new(Expect(gatewayOrderId, new[] { currency }), amountMinor, ConfiguredRefundReason(),
            GetConfig("refund_release_entries"), refNo);

    private TwoCheckoutExpectation Expect(string gatewayOrderId, IReadOnlyList<TwoCheckoutCurrency> currencies) =>
        new(gatewayOrderId, ConfiguredMerchantCode(), ConfiguredMode(), currencies);

    /// <summary>
    /// A new client per call reads the merchant code and secret key afresh, so a settings change
    /// takes effect on the next call.
    /// </summary>
    private ITwoCheckoutApi CreateClient() => new TwoCheckoutApiClient(_http,
        new TwoCheckoutClientOptions(ConfiguredMerchantCode(), Require("secret_key")), _time, _logger);

    private string ConfiguredMerchantCode()
    {
        // Require trims, so surrounding spaces never fail the format check.
        var code = Require("merchant_code");
        if (!TwoCheckoutIdentifiers.IsMerchantCode(code))
        {
            throw new InvalidOperationException("2Checkout: the 'merchant_code' setting must be " +
                $"1 to {TwoCheckoutIdentifiers.MaxMerchantCodeLength} letters, digits, dots, hyphens or underscores.");
        }

        return code;
    }

    /// <summary>
    /// Trimmed and case-insensitive: " Live " gives Live. A missing setting throws like an unknown
    /// one.
    /// </summary>
    private TwoCheckoutMode ConfiguredMode() => GetConfig("mode")?.Trim().ToLowerInvariant() switch
    {
        TestModeName => TwoCheckoutMode.Test,
        LiveModeName => TwoCheckoutMode.Live,
        _ => throw new InvalidOperationException($"2Checkout: the 'mode' setting must be '{TestModeName}' or '{LiveModeName}'."),
    };

    private TwoCheckoutCurrency ConfiguredCurrency()
    {
        // FromAlpha gives null for a code it does not know, which throws with the code as written.
        var alpha = Require("currency");
        return TwoCheckoutCurrencies.FromAlpha(alpha)
               ?? throw new InvalidOperationException($"2Checkout: '{alpha}' is not a currency this plugin charges in.");
    }

    /// <summary>
    /// Every currency this plugin charges in - the configured one first, then the
    /// additional ones in their listed order - with the configured one not repeated.
    /// </summary>
    /// <remarks>
    /// Read from configuration alone, without a call to 2Checkout.
    /// </remarks>
    private IReadOnlyList<TwoCheckoutCurrency> AcceptedCurrencies()
    {
        var listed = TwoCheckoutCurrencies.ParseList(
            GetConfig("additional_currencies"), out var unknown);
        // One unknown entry fails the whole list rather than being skipped, so a typo breaks every
        // call that lists the currencies.
        if (unknown is not null)
        {
            throw new InvalidOperationException(
                $"2Checkout: '{unknown}' in the 'additional_currencies' setting is not a " +
                "currency this plugin charges in.");
        }

        var configured = ConfiguredCurrency();
        var all = new List<TwoCheckoutCurrency> { configured };
        // For example, configured EUR with additional USD and EUR gives EUR, USD.
        all.AddRange(listed.Where(c => c != configured));
        return all;
    }

    /// <summary>
    /// The currency an invoice is paid in: its own currency when that is one this
    /// plugin charges in, the configured one when the host did not say one.
    /// </summary>
    private TwoCheckoutCurrency ChargeCurrency(PaymentInstruction instruction)
    {
        // Only a missing currency falls back to the configured one.
        if (instruction.Currency is null)
        {
            return ConfiguredCurrency();
        }

        // Matched by numeric code. A currency outside the list is the caller's error, so it raises
        // ArgumentException rather than InvalidOperationException.
        return AcceptedCurrencies().FirstOrDefault(c => c.Numeric == instruction.Currency)
               ?? throw new ArgumentException(
                   "The invoice currency is not one this plugin charges in.", nameof(instruction));
    }

    /// <summary>The currency a refund is made in: the refunded payment's own, else the configured one.</summary>
    private TwoCheckoutCurrency RefundCurrency(RefundInstruction instruction) =>
        instruction.Currency is null
            ? ConfiguredCurrency()
            : TwoCheckoutCurrencies.FromNumeric(instruction.Currency)
              ?? throw new InvalidOperationException("2Checkout: the refunded payment's currency is not one this plugin knows.");

    private string ConfiguredRefundReason()
    {
        var reason = GetConfig("refund_reason");
        // A blank reason becomes "Other"; any other reason is sent trimmed.
        return string.IsNullOrWhiteSpace(reason) ? DefaultRefundReason : reason.Trim();
    }

    private string Require(string key)
    {
        // Whitespace-only counts as missing, and a present value is returned trimmed.
        var value = GetConfig(key)?.Trim();
        if (!string.IsNullOrEmpty(value))
        {
            return value;
        }

        throw new InvalidOperationException($"2Checkout: '{key}' setting is required.");
    }
}
