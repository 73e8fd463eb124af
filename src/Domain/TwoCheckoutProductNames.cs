using System.Linq;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>The description a TCO product is given, bounded and free of the separators TCO reads.</summary>
internal static class TwoCheckoutProductNames
{
    public const int MaxLength = 100;

    private const string InvoicePrefix = "Invoice ";

    private const char ProductSeparator = ';';

    /// <summary>The invoice's own description when it has one, else one built from its order number.</summary>
    public static string For(string? description, string orderNumber)
    {
        var cleaned = Clean(description);

        // The fallback is cleaned too, so a long order number is still bounded.
        return cleaned.Length > 0 ? cleaned : Clean(InvoicePrefix + orderNumber);
    }

    private static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // Control characters and ';' become spaces rather than being removed, so the words on
        // either side stay apart.
        var cleaned = new string(text
                .Select(c => char.IsControl(c) || c == ProductSeparator ? ' ' : c)
                .ToArray())
            .Trim();

        // Bounded after the substitutions and the trim.
        if (cleaned.Length > MaxLength)
        {
            cleaned = cleaned[..MaxLength];
        }

        // Never cut a surrogate pair in half, which would put an invalid string into TCO's form.
        if (cleaned.Length > 0 && char.IsHighSurrogate(cleaned[^1]))
        {
            // Drops the high surrogate left unpaired by the cut, so the result can be 99
            // characters.
            cleaned = cleaned[..^1];
        }

        // Trimmed again because the cut may end on a space.
        return cleaned.Trim();
    }
}
