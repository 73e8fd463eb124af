namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>What a refund is held to.</summary>
/// <param name="Expectation">The payment the refund is for.</param>
/// <param name="AmountMinor">The amount to refund, in minor units.</param>
/// <param name="Reason">The reason sent with the refund.</param>
/// <param name="ReleasedEntries">The 'refund_release_entries' setting, as it is.</param>
/// <param name="RefNo">The 2Checkout reference number the host knows the payment by, or null.</param>
internal sealed record TwoCheckoutRefundTerms(
    TwoCheckoutExpectation Expectation,
    long AmountMinor,
    string Reason,
    string? ReleasedEntries,
    string? RefNo);
