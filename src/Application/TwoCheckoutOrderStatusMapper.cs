namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>Reads an order of payment's standing off the Orders 2Checkout holds against it.</summary>
internal static class TwoCheckoutOrderStatusMapper
{
    /// <summary>What has become of an order of payment on 2Checkout.</summary>
    /// <param name="orders">The Orders standing against the order of payment, which can be none yet or more than
    /// one.</param>
    /// <param name="expectation">What the order of payment was created as.</param>
    /// <returns>Authentic where a single complete Order is trusted against the expectation; Awaiting, with the second
    /// part set, where complete Orders exist but none is trusted; Unexpected where every Order has been cancelled or
    /// refunded; and Awaiting otherwise.</returns>
    public static TwoCheckoutStatusReading Map(
        IReadOnlyList<TwoCheckoutOrder> orders,
        TwoCheckoutExpectation expectation)
    {
        ArgumentNullException.ThrowIfNull(orders);
        ArgumentNullException.ThrowIfNull(expectation);

        List<TwoCheckoutOrder> standing = Complete(orders);
        if (standing.Count == 0)
        {
            // This is the status of the last Order in the order given, whatever that status is. It
            // is null when there are no Orders.
            string? lastStatus = orders.Select(o => o.Status).LastOrDefault();
            // The count check is needed because All is true on an empty list. No Orders at all
            // must read as Awaiting, not Unexpected.
            return orders.Count > 0 && orders.All(o => StatusOf(o) is TwoCheckoutOrderStatus.Cancelled or TwoCheckoutOrderStatus.Refunded)
                ? Reading(GatewayPaymentState.Unexpected, lastStatus)
                : Reading(GatewayPaymentState.Awaiting, lastStatus);
        }

        // Where several Orders are complete, the raw status is taken from the first.
        string? rawStatus = standing[0].Status;
        // With two complete Orders this is null, so the reading is Awaiting with the second part
        // set, even though both are complete.
        TwoCheckoutPaidOrder? trusted = FindPaidOrder(orders, expectation);
        if (trusted is not null)
        {
            return new TwoCheckoutStatusReading(
                new GatewayPaymentStatus(
                    GatewayPaymentState.Authentic,
                    trusted.RefNo,
                    rawStatus,
                    trusted.AmountMinor,
                    trusted.Currency.Numeric),
                false);
        }

        // A complete Order stands against the order of payment, but none can be trusted against what it was created as.
        return new TwoCheckoutStatusReading(
            new GatewayPaymentStatus(GatewayPaymentState.Awaiting, null, rawStatus, null, null),
            true);
    }

    /// <summary>The one Order which an order of payment may be accepted against.</summary>
    /// <param name="orders">What is standing against the order of payment.</param>
    /// <param name="expectation">What the order of payment was created as.</param>
    /// <returns>The single complete Order, where the expectation trusts it, or none where there is not exactly one
    /// complete Order or it is not trusted.</returns>
    public static TwoCheckoutPaidOrder? FindPaidOrder(
        IReadOnlyList<TwoCheckoutOrder> orders,
        TwoCheckoutExpectation expectation)
    {
        List<TwoCheckoutOrder> standing = Complete(orders);
        // Exactly one complete Order is needed. Two are never settled by picking one.
        return standing.Count == 1 ? expectation.Trust(standing[0]) : null;
    }

    /// <summary>The Orders whose status reads as complete.</summary>
    /// <param name="orders">What a search or a read came back with.</param>
    /// <returns>The complete Orders.</returns>
    private static List<TwoCheckoutOrder> Complete(IReadOnlyList<TwoCheckoutOrder> orders)
    {
        return orders
            .Where(o => StatusOf(o) == TwoCheckoutOrderStatus.Complete)
            .ToList();
    }

    /// <summary>What an Order on 2Checkout is standing in, read from its status name, with a name this code does not
    /// know read as unknown.</summary>
    private static TwoCheckoutOrderStatus StatusOf(TwoCheckoutOrder order) =>
        TwoCheckoutWire.Parse(order.Status, TwoCheckoutOrderStatus.Unknown);

    private static TwoCheckoutStatusReading Reading(GatewayPaymentState state, string? rawStatus) =>
        new(new GatewayPaymentStatus(state, null, rawStatus, null, null), false);
}
