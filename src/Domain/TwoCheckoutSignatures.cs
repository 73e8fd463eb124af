namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;

/// <summary>The computations 2Checkout does for itself, which have to be made exactly as it makes them rather than
/// as seems natural, or they will not agree with its own and will be refused even where nothing is wrong.</summary>
internal static class TwoCheckoutSignatures
{
    /// <summary>The signature on a page which takes the customer to 2Checkout for a hosted order.</summary>
    /// <param name="parameters">What is handed over in the request.</param>
    /// <param name="secretWord">The Secret Word of the store the hosted page belongs to, which must be that store's own and
    /// not another's.</param>
    /// <returns>The signature.</returns>
    /// <remarks>
    /// The values are taken in the ordinal order of their keys, each preceded by its length in bytes, and the whole
    /// is signed with HMAC SHA256 under the Secret Word.
    /// </remarks>
    public static string ForBuyLink(IEnumerable<KeyValuePair<string, string>> parameters, string secretWord)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentException.ThrowIfNullOrEmpty(secretWord);

        // Ordinal order sorts by UTF-16 code unit, so "Z" comes before "a". A culture-aware order
        // could put them the other way and break the match.
        IOrderedEnumerable<KeyValuePair<string, string>> sorted = parameters.OrderBy(p => p.Key, StringComparer.Ordinal);

        // Only the values are signed. The keys fix their order and nothing more. Values "ab" and
        // "c" give "2ab1c".
        string serialised = string.Concat(sorted.Select(p => Serialize(p.Value)));
        return HmacHex(secretWord, serialised);
    }

    /// <summary>The signature on an API request, taken over the merchant code followed by the date.</summary>
    /// <param name="merchantCode">The identifier of the account.</param>
    /// <param name="date">The date being passed in the X-Avangate-Authentication header.</param>
    /// <param name="secretKey">The secret key of that account.</param>
    /// <returns>The signature.</returns>
    public static string ForApi(string merchantCode, string date, string secretKey)
    {
        ArgumentException.ThrowIfNullOrEmpty(merchantCode);
        ArgumentException.ThrowIfNullOrEmpty(date);
        ArgumentException.ThrowIfNullOrEmpty(secretKey);

        // For a merchant code "ABC", the message starts "3ABC", followed by the date with its own
        // length in front.
        return HmacHex(secretKey, Serialize(merchantCode) + Serialize(date));
    }

    /// <summary>How a value is taken on by 2Checkout before being included in a signature.</summary>
    /// <param name="value">The value.</param>
    /// <returns>Its length in bytes followed by the value itself.</returns>
    /// <remarks>Including the length is what stops "ab" and "a"/"bc" giving the same string and so the same
    /// signature, which is why the signature cannot be taken over the values simply joined together.</remarks>
    public static string Serialize(string value) =>
        Encoding.UTF8.GetByteCount(value).ToString(CultureInfo.InvariantCulture) + value;

    /// <summary>HMAC SHA256, undashed and lower case, as 2Checkout expects.</summary>
    /// <param name="key">The key, taken as UTF-8.</param>
    /// <param name="message">The message, taken as UTF-8.</param>
    /// <returns>The hash in lower case hexadecimal.</returns>
    public static string HmacHex(string key, string message)
    {
        // Key and message are UTF-8, and Serialize counts bytes rather than characters, so "é" is
        // written "2é".
        byte[] hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(message));
        // ToHexString gives upper case, and the result is lowered to match.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
