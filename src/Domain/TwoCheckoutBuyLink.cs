using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>The data a 2Checkout purchase link is built from.</summary>
/// <param name="MerchantCode">The merchant the sale is charged to.</param>
/// <param name="Currency">The currency the charge is made in.</param>
/// <param name="AmountMinor">The charge, in minor units.</param>
/// <param name="ProductName">What the charge is for, as 2Checkout prints it.</param>
/// <param name="ExternalReference">The host panel's reference for the charge.</param>
/// <param name="ReturnUrl">The host panel page the buyer is returned to.</param>
/// <param name="Mode">Whether the link settles in test mode.</param>
/// <param name="PayerEmail">The payer's e-mail address, or <c>null</c>.</param>
/// <param name="Language">The checkout's display language, or <c>null</c>.</param>
/// <param name="PayerName">The payer's name, or <c>null</c>.</param>
/// <param name="PayerPhone">The payer's phone number, or <c>null</c>.</param>
/// <param name="BillingCountry">The payer's billing country, as an ISO 3166-1 alpha-2 / alpha-3 code, or <c>null</c>.</param>
internal sealed record TwoCheckoutBuyLink(
    string MerchantCode,
    TwoCheckoutCurrency Currency,
    long AmountMinor,
    string ProductName,
    string ExternalReference,
    string ReturnUrl,
    TwoCheckoutMode Mode,
    string? PayerEmail = null,
    string? Language = null,
    string? PayerName = null,
    string? PayerPhone = null,
    string? BillingCountry = null);
