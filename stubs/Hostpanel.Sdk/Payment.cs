// Stand-in for the host's SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in uses.
using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>What the host asks of a payment gateway.</summary>
public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the currency the gateway charges in.</summary>
    string CurrencyCode { get; }

    bool AcceptsCurrency(string currencyNumeric);

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    Task<string?> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);

    Task<string?> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

/// <summary>An invoice to be paid; <paramref name="Currency"/> is an ISO 4217 numeric code, or null for the gateway's own.</summary>
public sealed record PaymentInstruction(
    string OrderNumber,
    long AmountMinor,
    string? Currency,
    string? Description,
    string ReturnUrl,
    string? PayerEmail = null,
    string? Language = null,
    string? PayerName = null,
    string? PayerPhone = null,
    string? BillingCountry = null);

/// <summary>A started payment: the id the host keeps and the address the payer is sent to.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

/// <summary>A payment's status as the gateway reads it; <paramref name="Currency"/> is an ISO 4217 numeric code.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string? RawStatus,
    long? AmountMinor,
    string? Currency);

/// <summary>A refund the host asks for; <paramref name="Currency"/> is the payment's ISO 4217 numeric code.</summary>
public sealed record RefundInstruction(
    string RefundId,
    string GatewayOrderId,
    long AmountMinor,
    string? Currency = null,
    string? TransactionId = null);

/// <summary>Converts between minor units and major-unit text by the currency's ISO 4217 minor digits.</summary>
public static class PluginMoney
{
    private static readonly HashSet<string> NoMinorUnits =
        ["108", "152", "174", "262", "324", "352", "392", "410", "548", "600", "646", "704", "800", "950", "952", "953"];

    private static readonly HashSet<string> ThreeMinorDigits = ["048", "368", "400", "414", "434", "512", "788"];

    public static string ToDecimalText(long amountMinor, string currencyNumeric)
    {
        var digits = MinorDigits(currencyNumeric);
        return (amountMinor / Factor(digits)).ToString("F" + digits, CultureInfo.InvariantCulture);
    }

    /// <exception cref="FormatException">The text is not a plain amount of the currency.</exception>
    /// <exception cref="OverflowException">The amount does not fit a long in minor units.</exception>
    public static long ToMinorUnits(string amount, string currencyNumeric)
    {
        var minor = decimal.Parse(amount, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture) * Factor(MinorDigits(currencyNumeric));
        if (minor != decimal.Truncate(minor))
        {
            throw new FormatException($"'{amount}' has more decimals than the currency has minor units.");
        }

        return decimal.ToInt64(minor);
    }

    private static int MinorDigits(string numeric) =>
        NoMinorUnits.Contains(numeric) ? 0 : ThreeMinorDigits.Contains(numeric) ? 3 : 2;

    private static decimal Factor(int digits) => digits switch { 0 => 1m, 3 => 1000m, _ => 100m };
}
