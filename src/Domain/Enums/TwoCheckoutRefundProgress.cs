namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>How far a refund attempt has gone, as its journal entry records it.</summary>
internal enum TwoCheckoutRefundProgress
{
    Started,
    Refused,
    Done,
}
