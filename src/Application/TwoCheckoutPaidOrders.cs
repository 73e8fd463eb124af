namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Payment;
using global::Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Microsoft.Extensions.Logging;

/// <summary>What an order of payment at 2Checkout is held to mean, decided by reading the Orders 2Checkout holds
/// against it rather than by taking the customer's word for having paid.</summary>
internal sealed class TwoCheckoutPaidOrders
{
    private readonly TwoCheckoutOrderLedger _ledger;
    private readonly ILogger _logger;

    /// <summary>Initializes a new instance of the <see cref="TwoCheckoutPaidOrders"/> class.</summary>
    /// <param name="ledger">The ledger.</param>
    /// <param name="logger">The logger.</param>
    public TwoCheckoutPaidOrders(TwoCheckoutOrderLedger ledger, ILogger logger)
    {
        _ledger = ledger;
        _logger = logger;
    }

    /// <summary>Reads an order of payment's status off its Orders in 2Checkout.</summary>
    /// <param name="client">What 2Checkout is asked with.</param>
    /// <param name="expectation">What the order of payment was created as, which is what the Order's own details are
    /// held against rather than being taken at their word.</param>
    /// <param name="ct">Cancels the call.</param>
    /// <returns>The status.</returns>
    public async Task<TwoCheckoutStatusReading> ReadAsync(
        ITwoCheckoutApi client,
        TwoCheckoutExpectation expectation,
        CancellationToken ct)
    {
        IReadOnlyList<TwoCheckoutOrder> found = await SearchWithKeptOrderAsync(client, expectation, ct).ConfigureAwait(false);

        TwoCheckoutStatusReading reading = TwoCheckoutOrderStatusMapper.Map(found, expectation);

        // The reference number of a paid Order is kept so that the Order can be read by it later.
        if (reading.Status.State == GatewayPaymentState.Authentic
            && reading.Status.TransactionId is string refNo)
        {
            // A full store is only logged inside KeepAsync, so the paid reading is still returned.
            await KeepAsync(expectation.ExternalReference, refNo, ct)
                .ConfigureAwait(false);
        }

        // Where every Order has been cancelled or refunded and a reference number is kept for the order of payment,
        // the order of payment is read as cancelled.
        bool movedOn = reading.Status.State == GatewayPaymentState.Unexpected
            && await _ledger.FindAsync(expectation.ExternalReference, ct).ConfigureAwait(false) is not null;

        // The ledger is read only for an Unexpected reading. Cancelled needs a kept number,
        // meaning the order of payment was once read as paid. Without one, the reading stays
        // Unexpected.
        return movedOn
            ? reading with { Status = new GatewayPaymentStatus(GatewayPaymentState.Cancelled, null, reading.Status.RawStatus, null, null) }
            : reading;
    }

    /// <summary>The paid Order behind an order of payment, found by a reference number where one is given.</summary>
    /// <param name="client">What 2Checkout is asked with.</param>
    /// <param name="expectation">What the order of payment was created as.</param>
    /// <param name="refNo">A 2Checkout reference number, by which the Order is read directly; anything which does not
    /// read as one falls back to a search by the order of payment's external reference.</param>
    /// <param name="ct">Cancels the call.</param>
    /// <returns>The paid Order standing against the order of payment, or none.</returns>
    public async Task<TwoCheckoutPaidOrder?> FindAsync(
        ITwoCheckoutApi client,
        TwoCheckoutExpectation expectation,
        string? refNo,
        CancellationToken ct)
    {
        IReadOnlyList<TwoCheckoutOrder> orders;
        // A valid reference number is read directly, with no fallback to a search when that read
        // finds nothing.
        if (TwoCheckoutIdentifiers.IsRefNo(refNo))
        {
            orders = await ReadByNumberAsync(client, refNo, expectation, ct).ConfigureAwait(false);
        }
        else
        {
            orders = await SearchWithKeptOrderAsync(client, expectation, ct).ConfigureAwait(false);
        }

        return TwoCheckoutOrderStatusMapper.FindPaidOrder(orders, expectation);
    }

    /// <summary>Asks 2Checkout about an order of payment by its external reference, and where that finds nothing, by
    /// the reference number kept for it in the ledger.</summary>
    /// <param name="client">What asks 2Checkout.</param>
    /// <param name="expectation">The order of payment to ask about.</param>
    /// <param name="ct">Cancels the call.</param>
    /// <returns>The Orders found, and empty where neither way finds any.</returns>
    private async Task<IReadOnlyList<TwoCheckoutOrder>> SearchWithKeptOrderAsync(
        ITwoCheckoutApi client,
        TwoCheckoutExpectation expectation,
        CancellationToken ct)
    {
        IReadOnlyList<TwoCheckoutOrder> found = await client
            .FindOrdersAsync(expectation.ExternalReference, expectation.Mode, ct)
            .ConfigureAwait(false);

        // Search results are returned as they are. The ledger is consulted only when the search is
        // empty.
        if (found.Count > 0)
        {
            return found;
        }

        string? referenceNumber = await _ledger
            .FindAsync(expectation.ExternalReference, ct)
            .ConfigureAwait(false);

        // With nothing kept, the empty search result is returned.
        return referenceNumber is null
            ? found
            : await ReadByNumberAsync(client, referenceNumber, expectation, ct).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<TwoCheckoutOrder>> ReadByNumberAsync(
        ITwoCheckoutApi client,
        string refNo,
        TwoCheckoutExpectation expectation,
        CancellationToken ct)
    {
        // The Order is checked against both the number asked for and the external reference. An
        // Order under another order of payment cannot be accepted through a kept or supplied
        // number.
        TwoCheckoutOrder? order = await client.GetOrderAsync(refNo, ct).ConfigureAwait(false);

        // An Order which is not the one asked for, or is not held against the order of payment being asked about,
        // is ignored.
        return order is not null
            && string.Equals(order.RefNo, refNo, StringComparison.Ordinal)
            && string.Equals(order.ExternalReference, expectation.ExternalReference, StringComparison.Ordinal)
            ? [order]
            : [];
    }

    /// <summary>
    /// Reading the ledger first means a number that is already kept is not written again on every
    /// read.
    /// </summary>
    private async Task KeepAsync(string externalReference, string refNo, CancellationToken ct)
    {
        // Only a valid reference number which is not already kept for this order of payment is written.
        if (TwoCheckoutIdentifiers.IsRefNo(refNo)
            && !string.Equals(await _ledger.FindAsync(externalReference, ct).ConfigureAwait(false), refNo, StringComparison.Ordinal))
        {
            try
            {
                await _ledger.RememberAsync(externalReference, refNo, ct);
            }
            catch (PluginStoreQuotaException)
            {
                // Only a full store is tolerated here. Any other failure from the store still
                // reaches the caller.
                _logger.LogWarning("The plugin store is full, so the order of payment {Reference} was not kept", externalReference);
            }
        }
    }
}
