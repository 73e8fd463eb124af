using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>The client details sent to TCO for one sale, each bounded to what TCO accepts.</summary>
internal static class TwoCheckoutPrefill
{
    public const int MaxEmailLength = 255;

    public const int MaxNameLength = 100;

    public const int MaxPhoneLength = 30;

    /// <summary>The ISO 3166-1 alpha-2 length TCO requires of a country; anything else is discarded.</summary>
    public const int CountryCodeLength = 2;

    /// <summary>The languages passed on to TCO; any other is dropped.</summary>
    private static readonly HashSet<string> Languages = new(StringComparer.Ordinal)
    {
        "bg", "cs", "da", "de", "el", "en", "es", "fi", "fr", "he", "hu", "it", "ja",
        "nl", "no", "pl", "pt", "ro", "ru", "sv", "tr", "zh",
    };

    /// <summary>The address itself; something pasted in cannot carry the wrong one along.</summary>
    public static string? Email(string? email)
    {
        var value = email?.Trim();

        return string.IsNullOrEmpty(value)
               || value.Length > MaxEmailLength
               || !MailAddress.TryCreate(value, out var parsed)
               || !string.Equals(parsed.Address, value, StringComparison.Ordinal)
            ? null
            : value;
    }

    public static string? Name(string? name) => Text(name, MaxNameLength);

    public static string? Phone(string? phone) => Text(phone, MaxPhoneLength);

    /// <summary>Kept to the two letters TCO requires, so anything longer simply leaves the field.</summary>
    public static string? Country(string? country)
    {
        var value = country?.Trim();

        // Exactly two ASCII letters after trimming, then upper-cased: " gb " gives "GB", "GBR"
        // gives null.
        return value?.Length == CountryCodeLength
               && value.All(char.IsAsciiLetter)
            ? value.ToUpperInvariant()
            : null;
    }

    /// <summary>
    /// Only the plain tags <c>en</c> or <c>it</c>; a regional subtag is cut to its language first, and
    /// anything outside the list is dropped.
    /// </summary>
    public static string? Language(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return null;
        }

        var value = language.Trim();
        // Cut at the first '-' or '_', then lower-cased: "pt-BR" gives "pt", "EN_us" gives "en".
        var separator = value.IndexOfAny(['-', '_']);
        var primary = (separator < 0 ? value : value[..separator]).ToLowerInvariant();

        // The set compares ordinally, hence the lowering first.
        return Languages.Contains(primary) ? primary : null;
    }

    private static string? Text(string? text, int maxLength)
    {
        var value = text?.Trim();

        // Too long is rejected rather than cut, as is any control character, so a line break never
        // reaches TCO. Whitespace-only input gives null.
        return string.IsNullOrEmpty(value)
               || value.Length > maxLength
               || value.Any(char.IsControl)
            ? null
            : value;
    }
}
