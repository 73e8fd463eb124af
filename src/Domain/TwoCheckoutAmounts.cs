using System.Globalization;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>Converts a charge between core's minor units and the major-unit text 2Checkout speaks.</summary>
internal static class TwoCheckoutAmounts
{
    /// <summary>Renders a minor-unit amount in its currency's major units, as the decimal a charge carries.</summary>
    /// <param name="amountMinor">The amount, in minor units of the currency.</param>
    /// <param name="currency">The currency the amount is in.</param>
    /// <returns>The amount in major units.</returns>
    public static decimal ToDecimal(long amountMinor, TwoCheckoutCurrency currency)
    {
        // Parsing the price text back keeps this decimal equal to the price string a link carries.
        // It also inherits ToText's check, so a zero or negative amount throws here too.
        return decimal.Parse(ToText(amountMinor, currency), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture);
    }

    /// <summary>Renders a minor-unit amount in its currency's major units — the price a purchase link carries.</summary>
    /// <param name="amountMinor">The amount, in minor units of the currency.</param>
    /// <param name="currency">The currency the amount is in.</param>
    /// <returns>The amount in major units.</returns>
    /// <exception cref="ArgumentOutOfRangeException">The amount is not positive.</exception>
    public static string ToText(long amountMinor, TwoCheckoutCurrency currency)
    {
        if (amountMinor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(amountMinor), amountMinor, "An amount must be positive.");
        }

        return PluginMoney.ToDecimalText(amountMinor, currency.Numeric);
    }

    /// <summary>Converts a decimal major-unit amount to minor units, or <c>null</c> when it cannot be represented.</summary>
    /// <param name="amount">The amount in major units, or <c>null</c>.</param>
    /// <param name="currency">The ISO 4217 currency the amount is in.</param>
    /// <returns>The amount in minor units (for example cents), or <c>null</c> when it cannot be represented.</returns>
    public static long? ToMinor(decimal? amount, TwoCheckoutCurrency currency)
    {
        // Null, zero and negative amounts all return null rather than throwing, unlike ToText.
        if (amount is not > 0)
        {
            return null;
        }

        // Only format and overflow failures map to null; any other exception from the conversion
        // still propagates.
        try
        {
            return PluginMoney.ToMinorUnits(amount.Value.ToString(CultureInfo.InvariantCulture), currency.Numeric);
        }
        catch (FormatException)
        {
            return null;
        }
        catch (OverflowException)
        {
            return null;
        }
    }
}
