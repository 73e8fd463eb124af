namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>A currency 2Checkout settles in, under the codes the API and the buy link speak.</summary>
/// <param name="Alpha">The ISO 4217 alphabetic code (USD, EUR, ...).</param>
/// <param name="Numeric">The ISO 4217 numeric code 2Checkout addresses the currency by.</param>
internal sealed record TwoCheckoutCurrency(string Alpha, string Numeric);
