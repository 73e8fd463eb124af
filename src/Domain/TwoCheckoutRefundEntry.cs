namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>The entry kept in the record of a refund.</summary>
/// <param name="Progress">How far the refund has gone. A repeat reads this first, so that an attempt already kept is
/// told apart from a new one and is never made twice.</param>
/// <param name="AmountMinor">The amount being refunded, in minor units of the currency the Order holds.</param>
/// <param name="Attempt">The attempt at the Order's refund, counted from one.</param>
/// <param name="Reference">The reference the refund was made under, held only once 2Checkout has taken it.</param>
internal sealed record TwoCheckoutRefundEntry(
    TwoCheckoutRefundProgress Progress,
    long AmountMinor,
    int Attempt,
    string? Reference);
