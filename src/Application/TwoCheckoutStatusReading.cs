namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

using global::Hostpanel.Sdk.Plugins.Payment;

/// <summary>A payment's status, and whether a complete Order stands against it that could not be trusted.</summary>
internal sealed record TwoCheckoutStatusReading(GatewayPaymentStatus Status, bool PaidAnswerUnusable);
