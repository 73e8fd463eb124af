namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Interfaces;

using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>The calls the plugin makes to 2Checkout's API.</summary>
internal interface ITwoCheckoutApi
{
    /// <summary>The Orders sent under an external reference, test ones only in test mode.</summary>
    Task<IReadOnlyList<TwoCheckoutOrder>> FindOrdersAsync(string externalReference, TwoCheckoutMode mode, CancellationToken ct);

    /// <summary>The Order with this reference number, or null when 2Checkout has none.</summary>
    Task<TwoCheckoutOrder?> GetOrderAsync(string refNo, CancellationToken ct);

    Task RefundOrderAsync(string refNo, long amountMinor, TwoCheckoutCurrency currency, string reason, CancellationToken ct);

    /// <summary>Makes a signed call, which fails when 2Checkout refuses the credentials.</summary>
    Task CheckCredentialsAsync(CancellationToken ct);
}
