using System;
using System.Collections.Generic;
using System.Linq;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>
/// What the TCO portion of one Hostpanel invoice is.
/// </summary>
/// <param name="Mode">Selects the environment the settlement is trusted for.</param>
/// <param name="Currencies">
/// The TCO-payable invoice currencies, without which <see cref="Trust"/> returns <see langword="null"/>.
/// </param>
internal sealed record TwoCheckoutExpectation(
    string ExternalReference,
    string MerchantCode,
    TwoCheckoutMode Mode,
    IReadOnlyList<TwoCheckoutCurrency> Currencies)
{
    /// <summary>
    /// Turns the level-1 order TCO confirmed into a paid amount, but only when it is this invoice: the
    /// reference matches, and the test flag agrees with the configured mode.
    /// </summary>
    /// <returns>
    /// The order's proof of payment for the configured mode and invoice, or <see langword="null"/> when
    /// the order belongs to another invoice, to the other environment, or is not something we sold.
    /// </returns>
    public TwoCheckoutPaidOrder? Trust(TwoCheckoutOrder order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // An order without TCO's reference yields nothing, since the paid result has to carry it.
        if (order.RefNo is not { Length: > 0 } refNo)
        {
            return null;
        }

        // Reference compared exactly, merchant code ignoring case. A null test flag never equals
        // the mode's bool, so an order that omits it is refused. IsTest throws for an undefined
        // mode.
        if (!string.Equals(order.ExternalReference, ExternalReference, StringComparison.Ordinal)
            || !string.Equals(order.MerchantCode, MerchantCode, StringComparison.OrdinalIgnoreCase)
            || order.TestOrder != TwoCheckoutModes.IsTest(Mode))
        {
            return null;
        }

        // Alpha matched ignoring case; a null order currency matches no invoice currency, and an
        // empty list matches nothing.
        var currency = Currencies.FirstOrDefault(c => string.Equals(order.Currency, c.Alpha, StringComparison.OrdinalIgnoreCase));

        // TCO reports the amount in the charging currency, which must be one of the invoice currencies.
        // Any other currency means some other conversion, and an amount in it cannot be compared.
        if (currency is null || TwoCheckoutAmounts.ToMinor(order.NetDiscountedPrice, currency) is not { } paid)
        {
            return null;
        }

        return new TwoCheckoutPaidOrder(refNo, paid, currency);
    }
}
