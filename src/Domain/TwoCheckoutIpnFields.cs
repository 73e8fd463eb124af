namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>
/// The names TCO uses in the IPN. It sends several signatures: this plugin checks SHA2 only.
/// </summary>
internal static class TwoCheckoutIpnFields
{
    /// <summary>The external reference, the one field of ours in the IPN.</summary>
    public const string ExternalReference = "REFNOEXT";

    /// <summary>The signature that is checked.</summary>
    public const string SignatureSha256 = "SIGNATURE_SHA2_256";

    /// <summary>Sent alongside <see cref="SignatureSha256"/>, which the plugin does not check.</summary>
    public const string SignatureSha3 = "SIGNATURE_SHA3_256";

    /// <summary>The legacy signature, which the plugin does not check.</summary>
    public const string LegacyHash = "HASH";

    /// <summary>The moment the IPN was sent, repeated in the acknowledgement.</summary>
    public const string Date = "IPN_DATE";

    /// <summary>The product the purchase was recorded under, in the key the acknowledgement repeats.</summary>
    public const string ProductId = "IPN_PID[]";

    /// <summary>The product name TCO recorded, repeated in the acknowledgement.</summary>
    public const string ProductName = "IPN_PNAME[]";

    /// <summary>
    /// Exact, case-sensitive names. The signature basis leaves out every field for which this is
    /// true, so any other signature field TCO sends would be hashed into the basis.
    /// </summary>
    public static bool IsSignature(string name) =>
        name is SignatureSha256 or SignatureSha3 or LegacyHash;
}
