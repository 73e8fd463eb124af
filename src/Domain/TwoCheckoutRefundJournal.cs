namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;

/// <summary>The record a refund keeps for itself, and the reference the refund is made under, both worked out the same
/// way every time so that a repeat arrives where the first one did.</summary>
internal static class TwoCheckoutRefundJournal
{
    /// <summary>The first attempt at a refund; attempts count upwards from it.</summary>
    public const int FirstAttempt = 1;

    /// <summary>
    /// Kept apart from the "order:" prefix of the order ledger, so a refund key and an order key
    /// never coincide.
    /// </summary>
    private const string KeyPrefix = "refund:";
    /// <summary>
    /// The same character splits released entries in IsReleased, but no identifier from NewRefundId
    /// can hold it.
    /// </summary>
    private const char Separator = ';';

    /// <summary>The character between an identifier and an attempt in a released entry.</summary>
    private const char AttemptMark = '@';

    /// <summary>The mark of an attempt that has gone in but whose answer has not come back.</summary>
    private const string StartedWord = "started";

    /// <summary>The mark of a refusal, which is recorded rather than repeated.</summary>
    private const string RefusedWord = "refused";

    /// <summary>The mark of a refund 2Checkout has accepted.</summary>
    private const string DoneWord = "done";

    private const int AttemptParts = 3;
    /// <summary>
    /// Also the limit on the split in Read, so anything past the third separator stays in the
    /// reference.
    /// </summary>
    private const int DoneParts = 4;

    private const string GuidFormat = "N";

    /// <summary>The identifier for a new refund, unformatted and 32 characters.</summary>
    /// <returns>The identifier.</returns>
    public static string NewRefundId() => Guid.NewGuid().ToString(GuidFormat);

    /// <summary>The key a refund keeps its answer under, and under which a repeat looks on getting there.</summary>
    /// <param name="refundId">The identifier.</param>
    /// <returns>The key: the prefix followed by the lower case SHA-256 digest of the identifier.</returns>
    public static string KeyFor(string refundId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);

        // Hashing gives every key the same length whatever the identifier: "refund:" and 64 hex
        // characters, 71 in all.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(refundId));
        return KeyPrefix + Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>The external reference of the attempt at a refund.</summary>
    /// <param name="refNo">The reference number of the Order's sale.</param>
    /// <param name="refundId">The identifier.</param>
    /// <returns>Both joined with a hyphen.</returns>
    public static string ReferenceFor(string refNo, string refundId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refNo);
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);
        // With an identifier from NewRefundId, the reference is the reference number's length plus
        // 33 characters.
        return refNo + "-" + refundId;
    }

    /// <summary>What is kept when an attempt has gone in but its answer has not come back, so that the attempt is not
    /// repeated where it is still getting an answer.</summary>
    /// <param name="amountMinor">The amount being refunded, in minor units of the currency the Order holds.</param>
    /// <param name="attempt">The attempt.</param>
    /// <returns>The entry.</returns>
    public static string Started(long amountMinor, int attempt) => Write(StartedWord, amountMinor, attempt);

    /// <summary>What is kept once 2Checkout has refused a refund, so that a refusal is not repeated.</summary>
    /// <param name="amountMinor">The amount being refunded, in minor units of the currency the Order holds.</param>
    /// <param name="attempt">The attempt.</param>
    /// <returns>The entry.</returns>
    public static string Refused(long amountMinor, int attempt) => Write(RefusedWord, amountMinor, attempt);

    /// <summary>What is kept once 2Checkout has taken a refund, with the Reference it took it under, so that it can be
    /// found again and never taken twice.</summary>
    /// <param name="amountMinor">The amount being refunded, in minor units of the currency the Order holds.</param>
    /// <param name="attempt">The attempt.</param>
    /// <param name="reference">The external reference used for this attempt.</param>
    /// <returns>The entry.</returns>
    public static string Done(long amountMinor, int attempt, string reference)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(reference);
        // The reference goes last so that a separator inside it is kept whole when read back.
        return Write(DoneWord, amountMinor, attempt) + Separator + reference;
    }

    /// <summary>Reads what was kept.</summary>
    /// <param name="stored">The string read back from the store, which is none when nothing is there yet.</param>
    /// <returns>What was kept, or none when nothing has been kept for this attempt yet.</returns>
    /// <remarks>
    /// A written string which is not in any of the forms this plugin writes is taken as a problem, since the
    /// alternative is to read it as though the attempt had not been made and so to make a second attempt where none
    /// was wanted.
    /// </remarks>
    public static TwoCheckoutRefundEntry? Read(string? stored)
    {
        // Only null means nothing kept. An empty string falls through to the exception below.
        if (stored is null)
        {
            return null;
        }

        // With a limit of four, "done;1500;2;A;B" reads with a reference of "A;B".
        // "started;1500;2;x" gives four parts and matches no form, so it throws.
        string[] parts = stored.Split(Separator, DoneParts);
        if (parts.Length >= AttemptParts && TryReadNumbers(parts[1], parts[2], out long amountMinor, out int attempt))
        {
            if (parts.Length == AttemptParts && parts[0] == StartedWord)
            {
                return new TwoCheckoutRefundEntry(TwoCheckoutRefundProgress.Started, amountMinor, attempt, Reference: null);
            }

            if (parts.Length == AttemptParts && parts[0] == RefusedWord)
            {
                return new TwoCheckoutRefundEntry(TwoCheckoutRefundProgress.Refused, amountMinor, attempt, Reference: null);
            }

            // An empty reference is refused here as it is in Done.
            if (parts.Length == DoneParts && parts[0] == DoneWord && parts[3].Length > 0)
            {
                return new TwoCheckoutRefundEntry(TwoCheckoutRefundProgress.Done, amountMinor, attempt, parts[3]);
            }
        }

        // Throwing rather than returning null keeps an unreadable record from being taken as no
        // attempt, which would allow a second refund.
        throw new InvalidOperationException("2Checkout: the record kept for this refund is not one this plugin wrote, so a repeat cannot be told from a new refund.");
    }

    /// <summary>The entry an attempt at a refund is recorded under once it has been released.</summary>
    /// <param name="refundId">This refund's identifier.</param>
    /// <param name="attempt">The attempt being released.</param>
    /// <returns>The identifier and the attempt, joined by the attempt mark.</returns>
    public static string ReleaseEntryFor(string refundId, int attempt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refundId);
        // For example, a 32 character identifier followed by "@2". Hex digits never contain '@',
        // so the mark cannot appear inside the identifier.
        return refundId + AttemptMark + attempt.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Whether an attempt has already been released, judged from the set of released entries.</summary>
    /// <param name="releasedEntries">The released entries, separated by commas, semicolons or white space. None when
    /// none have been released yet.</param>
    /// <param name="refundId">The identifier.</param>
    /// <param name="attempt">The attempt.</param>
    /// <returns>Whether this attempt has already been released.</returns>
    public static bool IsReleased(string? releasedEntries, string refundId, int attempt)
    {
        // Whole entries are matched ordinally, so "id@1" never matches a released "id@12".
        string entry = ReleaseEntryFor(refundId, attempt);
        return releasedEntries is not null
            && releasedEntries.Split(ReleaseSeparators, StringSplitOptions.RemoveEmptyEntries).Contains(entry, StringComparer.Ordinal);
    }

    private static readonly char[] ReleaseSeparators = [',', Separator, ' ', '\t', '\r', '\n'];

    private static string Write(string word, long amountMinor, int attempt) => string.Join(
        Separator,
        word,
        amountMinor.ToString(CultureInfo.InvariantCulture),
        attempt.ToString(CultureInfo.InvariantCulture));

    private static bool TryReadNumbers(string amountText, string attemptText, out long amount, out int attempt)
    {
        // The compiler needs this because the attempt is not assigned when the amount fails to
        // parse.
        attempt = default;
        // NumberStyles.None refuses signs, spaces and group separators, so "-5", " 5" and "1,500"
        // do not read. An amount of zero reads. A value too large for its type fails, and Read
        // then throws.
        return long.TryParse(amountText, NumberStyles.None, CultureInfo.InvariantCulture, out amount)
            && int.TryParse(attemptText, NumberStyles.None, CultureInfo.InvariantCulture, out attempt)
            && attempt >= FirstAttempt;
    }
}
