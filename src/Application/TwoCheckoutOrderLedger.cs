namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

using global::Hostpanel.Sdk.Plugins.Store;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>A record kept in the plugin store of which 2Checkout reference number each order of payment was paid
/// under, so that its Order can still be read by that number when a search by external reference finds nothing.</summary>
internal sealed class TwoCheckoutOrderLedger
{
    /// <summary>
    /// The external reference is used in the key as it is, unhashed, unlike refund keys.
    /// </summary>
    private const string KeyPrefix = "order:";
    private readonly IPluginStore _store;

    /// <summary>Initializes a new instance of the <see cref="TwoCheckoutOrderLedger"/> class.</summary>
    /// <param name="store">The store.</param>
    public TwoCheckoutOrderLedger(IPluginStore store)
    {
        _store = store;
    }

    /// <summary>The reference number kept for an order of payment.</summary>
    /// <param name="externalReference">The order's id with the plugin's prefix on it, which is what is read back from 2Checkout.</param>
    /// <param name="ct">Cancels the lookup.</param>
    /// <returns>The reference number, or none where nothing has been kept against it.</returns>
    public async Task<string?> FindAsync(string externalReference, CancellationToken ct)
    {
        string? referenceNumber = await _store.GetAsync(KeyPrefix + externalReference, ct);

        // A record which is in the store but does not read as a reference number is none of this plugin's writing,
        // and is ignored.
        return TwoCheckoutIdentifiers.IsRefNo(referenceNumber) ? referenceNumber : null;
    }

    /// <summary>Tells the ledger what reference number an order of payment was given.</summary>
    /// <param name="externalReference">The order of payment's id with the plugin's prefix on it.</param>
    /// <param name="refNo">The reference number 2Checkout gave the Order.</param>
    /// <param name="ct">Cancels the save.</param>
    /// <returns>A task that completes once the number is kept.</returns>
    public async Task RememberAsync(string externalReference, string refNo, CancellationToken ct)
    {
        // Refusing what IsRefNo rejects keeps every kept value one that FindAsync will hand back.
        if (!TwoCheckoutIdentifiers.IsRefNo(refNo))
        {
            throw new ArgumentException("The reference number is not in a form that can be kept.", nameof(refNo));
        }

        // A later number for the same order of payment replaces the earlier one.
        await _store.SetAsync(KeyPrefix + externalReference, refNo, ct);
    }
}
