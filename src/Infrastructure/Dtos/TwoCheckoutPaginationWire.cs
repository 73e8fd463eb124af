using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure.Dtos;

/// <summary>The pagination object the 2Checkout API wraps around a page of results.</summary>
/// <param name="Count">The size of the page actually returned.</param>
internal sealed record TwoCheckoutPaginationWire([property: JsonPropertyName("Count")] int? Count);
