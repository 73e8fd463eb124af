namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure.Configuration;

/// <summary>The credentials a 2Checkout API request is signed with.</summary>
internal sealed class TwoCheckoutClientOptions
{
    /// <summary>Creates the credentials a 2Checkout API request is signed with.</summary>
    /// <param name="merchantCode">The 2Checkout account the requests are made as.</param>
    /// <param name="secretKey">The key the requests and their responses are signed with.</param>
    /// <exception cref="ArgumentException">A value is null, empty or whitespace.</exception>
    public TwoCheckoutClientOptions(string merchantCode, string secretKey)
    {
        // Both values are checked before either is stored, so an instance never exists with only
        // one credential set. ToString masks SecretKey, so logging these options shows the
        // merchant code but never the key.
        ArgumentException.ThrowIfNullOrWhiteSpace(merchantCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(secretKey);
        MerchantCode = merchantCode;
        SecretKey = secretKey;
    }

    /// <summary>The 2Checkout account the requests are made as.</summary>
    public string MerchantCode { get; }

    /// <summary>The key the requests and their responses are signed with.</summary>
    public string SecretKey { get; }

    /// <inheritdoc />
    public override string ToString() => $"{nameof(TwoCheckoutClientOptions)} {{ {nameof(MerchantCode)} = {MerchantCode}, {nameof(SecretKey)} = *** }}";
}
