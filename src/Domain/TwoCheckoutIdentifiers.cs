using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

internal static class TwoCheckoutIdentifiers
{
    /// <summary>
    /// Marks a reference as ours, so an IPN nobody made — TCO reports orders that never started here — is
    /// ignored rather than mistaken for one.
    /// </summary>
    public const string ReferencePrefix = "hostpanel-";

    public const int MaxOrderNumberLength = 50;

    public const int MaxMerchantCodeLength = 64;

    public const int MaxErrorCodeLength = 64;

    /// <summary>TCO's order reference; at most twenty digits.</summary>
    public const int MaxRefNoLength = 20;

    /// <summary>The value the IPN carries for an invoice, recognising it without reading the order number.</summary>
    public static string ExternalReferenceFor(string orderNumber)
    {
        // Checked before prefixing, so the result is the prefix plus one to fifty plain
        // characters, e.g. "INV-1042" gives "hostpanel-INV-1042".
        if (!IsPlain(orderNumber, MaxOrderNumberLength))
        {
            throw new ArgumentException(
                $"The order number must be 1 to {MaxOrderNumberLength} letters, digits, dots, hyphens or"
                + " underscores.",
                nameof(orderNumber));
        }

        return ReferencePrefix + orderNumber;
    }

    /// <summary>
    /// Accepts exactly what ExternalReferenceFor produces: the prefix, matched case-sensitively,
    /// then one to fifty plain characters. The bare prefix fails.
    /// </summary>
    public static bool IsExternalReference([NotNullWhen(true)] string? externalReference) =>
        externalReference is not null
        && externalReference.StartsWith(ReferencePrefix, StringComparison.Ordinal)
        && IsPlain(externalReference[ReferencePrefix.Length..], MaxOrderNumberLength);

    /// <summary>A merchant code of plain characters, no more than sixty-four.</summary>
    public static bool IsMerchantCode(string? merchantCode) => IsPlain(merchantCode, MaxMerchantCodeLength);

    /// <summary>
    /// Codes TCO invents rather than ours, so they appear on a line of their own; anything broader could
    /// carry a line break into the log.
    /// </summary>
    public static bool IsErrorCode(string? errorCode) =>
        !string.IsNullOrEmpty(errorCode)
        && errorCode.Length <= MaxErrorCodeLength
        && errorCode.All(c => char.IsAsciiLetterUpper(c) || char.IsAsciiDigit(c) || c == '_');

    /// <summary>
    /// One to twenty ASCII digits; a sign, space or separator fails.
    /// </summary>
    public static bool IsRefNo([NotNullWhen(true)] string? refNo) =>
        !string.IsNullOrEmpty(refNo)
        && refNo.Length <= MaxRefNoLength
        && refNo.All(char.IsAsciiDigit);

    /// <summary>
    /// ASCII letters, digits, '-', '.' or '_' only; null or empty fails.
    /// </summary>
    private static bool IsPlain(string? value, int maxLength) =>
        !string.IsNullOrEmpty(value)
        && value.Length <= maxLength
        && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}
