namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>The standing of an Order that the plugin acts on, read through <see cref="TwoCheckoutWire.Parse"/>.</summary>
internal enum TwoCheckoutOrderStatus
{
    Unknown,
    Complete,
    Cancelled,
    Refunded,

    /// <summary>2Checkout's own word for <see cref="Cancelled"/>.</summary>
    Canceled = Cancelled,

    /// <summary>2Checkout's own word for <see cref="Refunded"/>.</summary>
    Refund = Refunded,
}
