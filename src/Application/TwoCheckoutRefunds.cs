using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

/// <summary>
/// Runs a 2Checkout refund, keeping a retried refund to one audited attempt.
/// </summary>
/// <remarks>
/// A refund with a refund id is recorded before it is sent. A retry of a refund
/// that is done returns its reference, a change of amount is refused, and an
/// attempt that may have reached 2Checkout is not sent again until an
/// administrator releases it.
/// </remarks>
internal sealed class TwoCheckoutRefunds
{
    private readonly TwoCheckoutRefundRecords _records;
    private readonly TwoCheckoutPaidOrders _paidOrders;
    private readonly ILogger _logger;

    /// <summary>Initialises a new instance of the <see cref="TwoCheckoutRefunds"/> class.</summary>
    public TwoCheckoutRefunds(TwoCheckoutRefundRecords records, TwoCheckoutPaidOrders paidOrders, ILogger logger)
    {
        _records = records;
        _paidOrders = paidOrders;
        _logger = logger;
    }

    /// <summary>Refunds the given terms through the given 2Checkout account.</summary>
    public async Task<string?> RefundAsync(ITwoCheckoutApi client, TwoCheckoutRefundTerms terms, CancellationToken ct)
    {
        // No journal here, so a retried call refunds again. The reference gets a fresh refund id,
        // so no two calls return the same one.
        var paid = await FindRefundableOrderAsync(client, terms, ct);
        await client.RefundOrderAsync(paid.RefNo, terms.AmountMinor, paid.Currency, terms.Reason, ct);
        return TwoCheckoutRefundJournal.ReferenceFor(paid.RefNo, TwoCheckoutRefundJournal.NewRefundId());
    }

    /// <summary>
    /// Refunds the given terms under the given refund id.
    /// </summary>
    /// <remarks>
    /// The attempt is recorded before the request so a failure that cannot be
    /// placed is not retried without a release, and a refusal 2Checkout gives is
    /// recorded as such.
    /// </remarks>
    public async Task<string?> RefundAsync(
        ITwoCheckoutApi client, TwoCheckoutRefundTerms terms, string refundId, CancellationToken ct)
    {
        var key = TwoCheckoutRefundJournal.KeyFor(refundId);
        var attempt = TwoCheckoutRefundJournal.FirstAttempt;
        string? releasedEntry = null;

        if (TwoCheckoutRefundJournal.Read(await _records.ReadAsync(key, ct)) is { } earlier)
        {
            // The amount is not compared after a refusal, so a new amount may follow it under the
            // same refund id.
            if (earlier.Progress == TwoCheckoutRefundProgress.Refused)
            {
                // A refused attempt moved no money, so another may be sent.
            }
            else
            {
                if (earlier.AmountMinor != terms.AmountMinor)
                {
                    throw new InvalidOperationException(
                        "2Checkout: this refund id was already used for another amount.");
                }

                // A refund that is done returns its reference again; any other
                // earlier attempt may have reached 2Checkout and must be released.
                if (earlier is { Progress: TwoCheckoutRefundProgress.Done, Reference: { } done })
                {
                    return done;
                }

                releasedEntry = RequireReleased(earlier, refundId, terms.ReleasedEntries);
            }

            // Attempts keep counting after refusals and releases. A release entry names its
            // attempt, so releasing attempt 2 does not let attempt 3 through.
            attempt = earlier.Attempt + 1;
        }

        // Looked up before anything is written, so a missing or ambiguous order leaves the journal
        // untouched.
        var paid = await FindRefundableOrderAsync(client, terms, ct);

        var started = TwoCheckoutRefundJournal.Started(terms.AmountMinor, attempt);
        // Only attempt 1 may find the entry absent; later attempts overwrite the entry read above.
        if (!await _records.StartAsync(key, started, isFirstAttempt: attempt == TwoCheckoutRefundJournal.FirstAttempt, ct))
        {
            // Another call created the first entry first, so this one sends nothing.
            throw new InvalidOperationException(
                "2Checkout: another call has just started this refund id, so this one is not sent. " +
                "Repeat the refund later.");
        }

        if (releasedEntry is not null)
        {
            _logger.LogWarning("2Checkout refund attempt {Entry} was released by an administrator " +
                "after an unclear attempt, so attempt {Attempt} is sent", releasedEntry, attempt);
        }

        // Only a definite refusal is recorded as refused. A timeout or any other failure leaves
        // the started entry, so the next try needs a release.
        try
        {
            await client.RefundOrderAsync(paid.RefNo, terms.AmountMinor, paid.Currency, terms.Reason, ct);
        }
        catch (TwoCheckoutApiException failure) when (failure.IsDefiniteRefusal)
        {
            await RecordRefusalAsync(key, terms.AmountMinor, attempt, failure, ct);
            throw;
        }

        // Built from the order and the refund id alone, so the done entry and a later retry return
        // the same reference.
        var reference = TwoCheckoutRefundJournal.ReferenceFor(paid.RefNo, refundId);
        // If this write fails after the money moved, the entry stays started, and a retry asks for
        // a release instead of refunding twice.
        await _records.DoneAsync(key, TwoCheckoutRefundJournal.Done(terms.AmountMinor, attempt, reference), ct);
        return reference;
    }

    /// <summary>
    /// Returns the release entry an earlier attempt needs before another goes out.
    /// </summary>
    /// <remarks>
    /// An attempt that may have reached 2Checkout must be answered for by an
    /// administrator, who looks at the order in 2Checkout and then adds the
    /// attempt's entry to the plugin's released-attempts setting when it was not
    /// refunded there.
    /// </remarks>
    private static string RequireReleased(TwoCheckoutRefundEntry earlier, string refundId, string? releasedEntries)
    {
        // The entry names both the refund id and the attempt, so it releases that attempt only.
        var release = TwoCheckoutRefundJournal.ReleaseEntryFor(refundId, earlier.Attempt);
        if (!TwoCheckoutRefundJournal.IsReleased(releasedEntries, refundId, earlier.Attempt))
        {
            throw new InvalidOperationException(
                $"2Checkout: attempt {earlier.Attempt} of refund {refundId} may have reached 2Checkout, " +
                $"so it is not sent again. Check the order in the 2Checkout account. When it was not refunded " +
                $"there, add '{release}' to the 'refund_release_entries' setting; the entry releases " +
                "this attempt only. When it was refunded there, record the refund in the host as a manual refund.");
        }

        return release;
    }

    /// <summary>
    /// Finds the paid order the refund is for and holds the host to one charge:
    /// more than one paid order for the reference cancels the refund rather than a
    /// guess at which of them was charged.
    /// </summary>
    private async Task<TwoCheckoutPaidOrder> FindRefundableOrderAsync(
        ITwoCheckoutApi client, TwoCheckoutRefundTerms terms, CancellationToken ct)
    {
        return await _paidOrders.FindAsync(client, terms.Expectation, terms.RefNo, ct)
               ?? throw new InvalidOperationException(
                   "2Checkout: the payment has no single complete order that checks out, " +
                   "so it cannot be refunded.");
    }

    /// <summary>
    /// Records 2Checkout's refusal of an attempt; when that cannot be recorded,
    /// the refusal is logged and the failure passed on.
    /// </summary>
    private async Task RecordRefusalAsync(
        string key, long amountMinor, int attempt, TwoCheckoutApiException refusal, CancellationToken ct)
    {
        var refused = TwoCheckoutRefundJournal.Refused(amountMinor, attempt);
        try
        {
            // Once cancellation is requested, a failing write passes on without the log below.
            await _records.RefuseAsync(key, refused, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // The log is then the only trace of the refusal.
            _logger.LogError("2Checkout refused the refund ({Failure}), but the refusal could not be " +
                "recorded, so a retry is not sent", refusal.Message);
            // The store's failure, not the refusal, reaches the caller. The entry stays started,
            // so a retry needs a release.
            throw;
        }
    }
}
