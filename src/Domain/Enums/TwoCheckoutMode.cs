namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>Whether the plugin works with 2Checkout's test orders or its real ones.</summary>
internal enum TwoCheckoutMode
{
    Test,
    Live,
}
