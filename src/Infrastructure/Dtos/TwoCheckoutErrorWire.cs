using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure.Dtos;

/// <summary>The body the 2Checkout API refuses a call with.</summary>
internal sealed record TwoCheckoutErrorWire([property: JsonPropertyName("error_code")] string? ErrorCode);
