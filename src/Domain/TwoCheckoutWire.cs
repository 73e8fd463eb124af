namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>Turns a value taken from 2Checkout into a value whose meaning the rest of the code commits to, so that a
/// vocabulary it has not used before neither throws nor is taken as something it is not.</summary>
internal static class TwoCheckoutWire
{
    /// <summary>Matches a value by its name, ignoring case and the separators 2Checkout writes longer names with,
    /// so that "Authentic", "AUTHENTIC" and "Two_Checkout_Buy_Link" are all the same.</summary>
    /// <typeparam name="TEnum">The enumeration.</typeparam>
    /// <param name="raw">The value as 2Checkout sent it; may be empty or something written with punctuation.</param>
    /// <param name="unknown">Taken when the value is empty, holds anything but letters once the separators are
    /// dropped, or names no member defined on the enumeration.</param>
    /// <returns>The matching member.</returns>
    public static TEnum Parse<TEnum>(string? raw, TEnum unknown)
        where TEnum : struct, Enum
    {
        if (string.IsNullOrEmpty(raw))
        {
            return unknown;
        }

        // Only underscores and hyphens are dropped. A space stays, so "Two Checkout" reads as
        // unknown.
        string normalised = raw
            .Replace("_", string.Empty, StringComparison.Ordinal)
            .Replace("-", string.Empty, StringComparison.Ordinal);

        // Without this check Enum.TryParse would take a number such as "3" or a list such as "A,B"
        // and return a member that was never named.
        if (normalised.Length == 0 || !normalised.All(char.IsAsciiLetter))
        {
            return unknown;
        }

        // IsDefined still refuses any parsed value that is not a single declared member.
        return Enum.TryParse(normalised, ignoreCase: true, out TEnum parsed) && Enum.IsDefined(parsed)
            ? parsed
            : unknown;
    }
}
