namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>The currencies 2Checkout settles in — each with the alphabetic and the numeric code the API and the buy link speak.</summary>
internal static class TwoCheckoutCurrencies
{
    /// <summary>Every currency 2Checkout settles in.</summary>
    public static IReadOnlyList<TwoCheckoutCurrency> All { get; } =
    [
        new("AED", "784"),
        new("AUD", "036"),
        new("BRL", "986"),
        new("CAD", "124"),
        new("CHF", "756"),
        new("CNY", "156"),
        new("CZK", "203"),
        new("DKK", "208"),
        new("EUR", "978"),
        new("GBP", "826"),
        new("HKD", "344"),
        new("HUF", "348"),
        new("ILS", "376"),
        new("INR", "356"),
        new("JPY", "392"),
        new("MXN", "484"),
        new("MYR", "458"),
        new("NOK", "578"),
        new("NZD", "554"),
        new("PLN", "985"),
        new("RON", "946"),
        new("RUB", "643"),
        new("SEK", "752"),
        new("SGD", "702"),
        new("THB", "764"),
        new("TRY", "949"),
        new("TWD", "901"),
        new("UAH", "980"),
        new("USD", "840"),
        new("ZAR", "710"),
    ];

    /// <summary>Resolves the currency with a numeric (ISO 4217) code, or <c>null</c> when 2Checkout does not settle in it.</summary>
    public static TwoCheckoutCurrency? FromNumeric(string numeric) => All.FirstOrDefault(c => string.Equals(c.Numeric, numeric, StringComparison.Ordinal));

    /// <summary>Parses the comma-separated alpha codes the currency setting holds — or reports the one that is not one, rather than losing it.</summary>
    /// <param name="text">The comma-separated alpha codes, as the setting holds them.</param>
    /// <param name="unknown">The first code that is not a currency 2Checkout settles in, for the error to name.</param>
    /// <returns>The supported currencies in <paramref name="text"/>; empty when a code is unrecognized — <paramref name="unknown"/> names it.</returns>
    public static IReadOnlyList<TwoCheckoutCurrency> ParseList(string? text, out string? unknown)
    {
        unknown = null;
        var supported = new List<TwoCheckoutCurrency>();
        // Null reads as empty, which gives an empty list with unknown left null. Blank entries and
        // surrounding spaces are dropped, so " usd, ,EUR" yields USD and EUR.
        foreach (var alpha in (text ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // One unrecognized code discards the whole list, so callers never act on a partial
            // set. An empty result with unknown set means rejection; with unknown null it means
            // nothing was configured.
            if (FromAlpha(alpha) is not { } currency)
            {
                unknown = alpha;
                return [];
            }

            // Matching is case-insensitive through FromAlpha and records compare by value. So
            // "usd,USD" keeps one USD, in first-seen order.
            if (!supported.Contains(currency))
            {
                supported.Add(currency);
            }
        }

        return supported;
    }

    /// <summary>Resolves the currency with an alphabetic (ISO 4217) code, or <c>null</c> when 2Checkout does not settle in it.</summary>
    public static TwoCheckoutCurrency? FromAlpha(string alpha) => All.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));
}
