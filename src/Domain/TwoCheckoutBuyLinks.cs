/*
 * Builds the signed URL a buyer opens to pay a charge on 2Checkout. Create puts the charge fields
 * (currency, price, product, quantity, type, external reference, return URL) in one list and the
 * merchant code, fixed flags, optional test flag and checked payer prefill in another. It appends
 * the charge fields after the others and passes only the charge fields, with the secret word, to
 * TwoCheckoutSignatures.ForBuyLink. The signature goes last, and every key and value is
 * percent-escaped and joined with ampersands onto CheckoutAddress. The price comes from
 * TwoCheckoutAmounts.ToText, so a zero or negative amount throws ArgumentOutOfRangeException
 * before any link is built.
 */
namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>Builds a 2Checkout purchase link — the charge, signed so its price cannot be altered.</summary>
internal static class TwoCheckoutBuyLinks
{
    /// <summary>The address a purchase link is opened on.</summary>
    public const string CheckoutAddress = "https://secure.2checkout.com/checkout/buy/";

    /// <summary>
    /// Query parameter names exactly as they appear in the link.
    /// </summary>
    private const string MerchantParameter = "merchant";
    private const string DynamicParameter = "dynamic";
    private const string TangibleParameter = "tangible";
    private const string TestParameter = "test";
    private const string EmailParameter = "email";
    private const string LanguageParameter = "language";
    private const string NameParameter = "name";
    private const string PhoneParameter = "phone";
    private const string CountryParameter = "country";
    private const string SignatureParameter = "signature";
    private const string CurrencyParameter = "currency";
    private const string PriceParameter = "price";
    private const string ProductParameter = "prod";
    private const string QuantityParameter = "qty";
    private const string TypeParameter = "type";
    private const string ExternalReferenceParameter = "order-ext-ref";
    private const string ReturnUrlParameter = "return-url";
    private const string ReturnTypeParameter = "return-type";

    /// <summary>
    /// Fixed values; quantity is always one and the return type is always a redirect.
    /// </summary>
    private const string One = "1";
    private const string Zero = "0";
    private const string ProductType = "PRODUCT";
    private const string RedirectReturnType = "redirect";

    /// <summary>Builds the purchase link for a charge.</summary>
    /// <param name="link">What the charge is for.</param>
    /// <param name="secretWord">The secret word the request is signed with.</param>
    /// <returns>The absolute purchase link.</returns>
    public static string Create(TwoCheckoutBuyLink link, string secretWord)
    {
        ArgumentNullException.ThrowIfNull(link);

        // What the link signs: the charge itself.
        var signed = new List<KeyValuePair<string, string>>
        {
            new(CurrencyParameter, link.Currency.Alpha),
            new(PriceParameter, TwoCheckoutAmounts.ToText(link.AmountMinor, link.Currency)),
            new(ProductParameter, link.ProductName),
            new(QuantityParameter, One),
            new(TypeParameter, ProductType),
            new(ExternalReferenceParameter, link.ExternalReference),
            new(ReturnUrlParameter, link.ReturnUrl),
            new(ReturnTypeParameter, RedirectReturnType),
        };

        // These parameters never enter the list passed to ForBuyLink, so the signature does not
        // cover them.
        var parameters = new List<KeyValuePair<string, string>>
        {
            new(MerchantParameter, link.MerchantCode),
            new(DynamicParameter, One),
            new(TangibleParameter, Zero),
        };

        // The test flag is added only in test mode; otherwise the parameter is left out entirely.
        if (TwoCheckoutModes.IsTest(link.Mode))
        {
            parameters.Add(new(TestParameter, One));
        }

        // Payer details are prefilled only where they pass their checks.
        foreach (var (name, value) in new[]
        {
            (EmailParameter, TwoCheckoutPrefill.Email(link.PayerEmail)),
            (LanguageParameter, TwoCheckoutPrefill.Language(link.Language)),
            (NameParameter, TwoCheckoutPrefill.Name(link.PayerName)),
            (PhoneParameter, TwoCheckoutPrefill.Phone(link.PayerPhone)),
            (CountryParameter, TwoCheckoutPrefill.Country(link.BillingCountry)),
        })
        {
            // A null from a prefill check leaves the parameter out rather than sending it empty.
            if (value is not null)
            {
                parameters.Add(new(name, value));
            }
        }

        // The charge fields follow the merchant, flag and prefill fields, and the signature is
        // added after them all, so it comes last.
        parameters.AddRange(signed);
        // Signed over the charge fields in the exact order they were listed.
        var signature = TwoCheckoutSignatures.ForBuyLink(signed, secretWord);
        parameters.Add(new(SignatureParameter, signature));

        // Keys and values are escaped separately, so a space becomes %20 and the return URL's
        // colon and slashes are escaped too.
        var query = string.Join("&", parameters.Select(p =>
            Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
        return CheckoutAddress + "?" + query;
    }
}
