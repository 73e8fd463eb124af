using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure.Dtos;

/// <summary>A page of Orders the 2Checkout API answers a search with.</summary>
internal sealed record TwoCheckoutOrderPageWire(IReadOnlyList<TwoCheckoutOrder>? Items, TwoCheckoutPaginationWire? Pagination);
