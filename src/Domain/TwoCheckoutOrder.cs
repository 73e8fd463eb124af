namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>The fields of a level-1 order the plugin acts on, all of them as TCO named them.</summary>
/// <param name="RefNo">TCO's own order reference.</param>
/// <param name="ExternalReference">The reference that was sent when the sale was created; TCO passes it back in the IPN's <c>REFNOEXT</c>.</param>
/// <param name="Status">TCO's own status name, as the API reports it.</param>
/// <param name="MerchantCode">The merchant code the order belongs to.</param>
/// <param name="Currency">The currency the buyer paid in, as an ISO 4217 alpha-3.</param>
/// <param name="NetDiscountedPrice">The amount charged after discounts.</param>
/// <param name="TestOrder">Whether TCO recorded it as a test.</param>
internal sealed record TwoCheckoutOrder(
    string? RefNo,
    string? ExternalReference,
    string? Status,
    string? MerchantCode,
    string? Currency,
    decimal? NetDiscountedPrice,
    bool? TestOrder);

/// <summary>Proof that one invoice's TCO portion was paid, in the charging currency.</summary>
internal sealed record TwoCheckoutPaidOrder(string RefNo, long AmountMinor, TwoCheckoutCurrency Currency);
