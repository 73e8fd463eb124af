using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>
/// Basis and proof for one IPN. The signing and matching are TCO's SHA-256 scheme and
/// <see cref="TwoCheckoutSignatures"/>; what is kept here is what the scheme requires here: every field
/// except the signatures, and an acknowledgement signed the same way.
/// </summary>
internal static class TwoCheckoutIpnSignatures
{
    /// <summary>
    /// UTC to the second, fourteen digits without separators.
    /// </summary>
    private const string TimeFormat = "yyyyMMddHHmmss";

    /// <summary>
    /// TCO's formula: every sent field except the signatures, in the order sent, each value serialized
    /// as the scheme requires. Whether the result is worthy of the invoice is the caller's question.
    /// </summary>
    public static bool IsValid(TwoCheckoutIpnForm form, string secretKey)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentException.ThrowIfNullOrEmpty(secretKey);

        // A missing or empty SHA2 signature is invalid; the other signatures are never a fallback.
        if (form.First(TwoCheckoutIpnFields.SignatureSha256) is not { Length: > 0 } expected)
        {
            return false;
        }

        // Repeated names each contribute in their own position, so reordering Fields changes the
        // basis.
        var basis = string.Concat(form.Fields
            .Where(field => !TwoCheckoutIpnFields.IsSignature(field.Key))
            .Select(field => TwoCheckoutSignatures.Serialize(field.Value)));

        var actual = TwoCheckoutSignatures.HmacHex(secretKey, basis);

        // Only the sent signature is lowered before comparing. FixedTimeEquals returns false at
        // once when lengths differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(actual),
            Encoding.UTF8.GetBytes(expected.ToLowerInvariant()));
    }

    /// <summary>
    /// The XML TCO requires for an IPN, built from the invoice's product and date plus the time of the
    /// answer, signed with the secret key's SHA-256 HMAC.
    /// </summary>
    public static string Acknowledgement(TwoCheckoutIpnForm form, string secretKey, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentException.ThrowIfNullOrEmpty(secretKey);

        // The same string goes into both the basis and the date attribute, so they always agree.
        var date = now.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);
        // A missing field counts as an empty value rather than being skipped, keeping four parts
        // in the basis. Only the first product line is used.
        var basis = TwoCheckoutSignatures.Serialize(form.First(TwoCheckoutIpnFields.ProductId) ?? string.Empty)
            + TwoCheckoutSignatures.Serialize(form.First(TwoCheckoutIpnFields.ProductName) ?? string.Empty)
            + TwoCheckoutSignatures.Serialize(form.First(TwoCheckoutIpnFields.Date) ?? string.Empty)
            + TwoCheckoutSignatures.Serialize(date);

        return $"<sig algo=\"sha256\" date=\"{date}\">{TwoCheckoutSignatures.HmacHex(secretKey, basis)}</sig>";
    }
}
