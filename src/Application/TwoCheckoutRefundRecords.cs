using Hostpanel.Sdk.Plugins.Store;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

/// <summary>
/// The journal entries that guard 2Checkout refunds.
/// </summary>
/// <remarks>
/// Keeping these reads and writes apart from the API calls keeps the refund's
/// order visible in one place - look the entry up, start the attempt, record its
/// end, keep a refusal - and leaves the journal format and its limits to
/// <see cref="TwoCheckoutRefundJournal"/>.
/// </remarks>
internal sealed class TwoCheckoutRefundRecords
{
    /// <summary>
    /// How long a refusal is kept among the refund's records.
    /// </summary>
    /// <remarks>
    /// It is kept for as long as the store allows.
    /// </remarks>
    public static readonly TimeSpan RefusedRetention = PluginStoreLimits.MaxTimeToLive;

    private readonly IPluginStore _store;

    /// <summary>Initialises a new instance of the <see cref="TwoCheckoutRefundRecords"/> class.</summary>
    public TwoCheckoutRefundRecords(IPluginStore store) => _store = store;

    /// <summary>Reads the recorded entry of a refund, if there is one.</summary>
    public Task<string?> ReadAsync(string key, CancellationToken ct) => _store.GetAsync(key, ct);

    /// <summary>
    /// Records that an attempt is being sent, before the request that could
    /// move the money.
    /// </summary>
    /// <remarks>
    /// The first entry is created only if absent where the store supports it,
    /// and false is returned, with nothing sent, when another call was first.
    /// A later attempt replaces the recorded entry.
    /// </remarks>
    public async Task<bool> StartAsync(string key, string started, bool isFirstAttempt, CancellationToken ct)
    {
        try
        {
            // Only the first attempt can race to create the entry. A later attempt must replace
            // the entry it read, which SetIfAbsent would refuse.
            if (isFirstAttempt && _store is IPluginStoreAdvanced advanced)
            {
                return await advanced.SetIfAbsentAsync(key, started, ct: ct);
            }

            // The plain store cannot tell whether another call wrote first, so this always reports
            // success.
            await _store.SetAsync(key, started, ct);
            return true;
        }
        catch (PluginStoreQuotaException)
        {
            // The refund has not been sent when the store is full, so this is
            // reported in plain words instead of a raw store error.
            throw new InvalidOperationException(
                "2Checkout: the plugin store is full, so the refund is not sent. " +
                "Free space in the plugin store and repeat the refund.");
        }
    }

    /// <summary>Records that the attempt came to an end.</summary>
    public Task DoneAsync(string key, string done, CancellationToken ct) => _store.SetAsync(key, done, ct);

    /// <summary>Records that 2Checkout refused a refund attempt.</summary>
    public async Task RefuseAsync(string key, string refused, CancellationToken ct)
    {
        // Only the advanced store takes a lifetime; the plain one keeps the refusal as it keeps
        // any entry.
        if (_store is IPluginStoreAdvanced advanced)
        {
            await advanced.SetAsync(key, refused, RefusedRetention, ct);
            return;
        }

        await _store.SetAsync(key, refused, ct);
    }
}
