/*
 * Checks the domain rules one at a time, with no network. It covers how a buy link and the API
 * header are signed, how an IPN body is parsed, verified and answered, and how currencies,
 * amounts, identifiers, prefill details and product names are checked or cleaned. Expected
 * signatures are rebuilt with TwoCheckoutStandIn.Hmac over a hand-written basis in which each
 * value is preceded by its UTF-8 byte length. Each test therefore shows exactly which values are
 * signed and in what order.
 */
using System.Text;
using System.Web;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;
using TwoCheckoutApi;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Tests;

/// <summary>The rules of buy links, signatures, IPN forms, currencies, amounts, identifiers and prefill.</summary>
public sealed class DomainRuleTests
{
    /// <summary>
    /// Euro has two decimal places and yen none, so the pair covers both minor-unit scales in the
    /// amount tests.
    /// </summary>
    private static readonly TwoCheckoutCurrency Eur = new("EUR", "978");
    private static readonly TwoCheckoutCurrency Jpy = new("JPY", "392");

    [Fact]
    public void Buy_link_signs_only_the_charge_in_ordinal_key_order_with_byte_lengths()
    {
        // Name, email, language and country are set so the test can show they stay out of the
        // signature. The angle-bracket email and the three-letter country fail prefill and are
        // dropped from the link.
        var link = new TwoCheckoutBuyLink("M", Eur, 1999, "Café ☕", "hostpanel-A", "https://r/x?a=1&b=2",
            TwoCheckoutMode.Live, PayerEmail: "Ann <a@b.co>", Language: "pt-BR", PayerName: "Ann", BillingCountry: "GBR");

        var live = HttpUtility.ParseQueryString(new Uri(TwoCheckoutBuyLinks.Create(link, "word")).Query);
        var test = HttpUtility.ParseQueryString(
            new Uri(TwoCheckoutBuyLinks.Create(link with { Mode = TwoCheckoutMode.Test }, "word")).Query);

        // Traced basis: "3EUR", "11hostpanel-A", 1999 minor as "519.99", "Café ☕" as 9 bytes
        // though only 6 characters, a quantity "11", "8redirect", the 19-character return URL with
        // its own query kept intact, then "7PRODUCT".
        Assert.Equal(
            TwoCheckoutStandIn.Hmac("word", "3EUR11hostpanel-A519.999Café ☕118redirect19https://r/x?a=1&b=27PRODUCT"),
            live["signature"]);
        // The test flag is outside the basis, so live and test links carry the same signature and
        // differ only in the test parameter.
        Assert.Equal(live["signature"], test["signature"]);
        Assert.Equal((null, "1"), (live["test"], test["test"]));
        // "pt-BR" is cut to its language part.
        Assert.Equal(("Ann", "pt", null, null), (live["name"], live["language"], live["email"], live["country"]));
    }

    [Fact]
    public void Api_signature_covers_merchant_and_date_with_their_lengths()
    {
        // Basis: "3ABC" followed by the 19-character date prefixed "19".
        Assert.Equal(TwoCheckoutStandIn.Hmac("key", "3ABC192026-01-02 03:04:05"),
            TwoCheckoutSignatures.ForApi("ABC", "2026-01-02 03:04:05", "key"));
    }

    [Fact]
    public void Ipn_form_keeps_repeats_decodes_plus_and_escapes_and_takes_a_bare_name()
    {
        // Also includes an empty segment between "&&" and a "=z" with no name; neither shows up in
        // Fields.
        var form = TwoCheckoutIpnForm.Parse("A=1&A=2&B=x+y&C=a%26b%2B&D&&=z"u8);

        Assert.Equal(
            [new("A", "1"), new("A", "2"), new("B", "x y"), new("C", "a&b+"), new KeyValuePair<string, string>("D", "")],
            form.Fields);
        // First returns the earliest of repeated values and null for a name that never appears.
        Assert.Equal("1", form.First("A"));
        Assert.Null(form.First("Z"));
    }

    [Fact]
    public void Ipn_signature_basis_leaves_every_signature_out()
    {
        // The expected basis is only X=1 and Y=2, as "11" and "12". HASH and both SIGNATURE fields
        // are left out wherever they sit in the body.
        var signature = TwoCheckoutStandIn.Hmac("key", "11" + "12");
        bool Valid(string body) => TwoCheckoutIpnSignatures.IsValid(TwoCheckoutIpnForm.Parse(Encoding.UTF8.GetBytes(body)), "key");

        // The hex is sent upper-cased and still matches, so the comparison ignores case.
        Assert.True(Valid($"X=1&HASH=h&Y=2&SIGNATURE_SHA3_256=s&SIGNATURE_SHA2_256={signature.ToUpperInvariant()}"));
        // Changing Y to 3 changes the basis, so the same signature no longer matches.
        Assert.False(Valid($"X=1&Y=3&SIGNATURE_SHA2_256={signature}"));
        // With only the SHA3 field present the form is refused, because the check reads the
        // SHA2-256 field.
        Assert.False(Valid("X=1&Y=2&SIGNATURE_SHA3_256=" + signature));
    }

    [Fact]
    public void Ipn_acknowledgement_signs_first_product_name_ipn_date_and_the_answer_date()
    {
        // Two product ids, with the brackets percent-encoded, show that only the first value of a
        // repeated field is signed.
        var form = TwoCheckoutIpnForm.Parse("IPN_PID%5B%5D=7&IPN_PID%5B%5D=8&IPN_PNAME%5B%5D=Café&IPN_DATE=20260101000000"u8);

        var answer = TwoCheckoutIpnSignatures.Acknowledgement(form, "key", new DateTimeOffset(2026, 3, 4, 7, 6, 7, TimeSpan.FromHours(2)));

        // Basis: first id "7" as "17", "Café" as 5 bytes, the IPN date as "14…", and the answer
        // time. That time, 07:06:07 at +02:00, is converted to UTC 05:06:07, giving
        // "20260304050607".
        var hash = TwoCheckoutStandIn.Hmac("key", "17" + "5Café" + "1420260101000000" + "1420260304050607");
        Assert.Equal($"<sig algo=\"sha256\" date=\"20260304050607\">{hash}</sig>", answer);
    }

    [Fact]
    public void Currency_list_drops_blanks_case_and_repeats_and_fails_whole_on_an_unknown_code()
    {
        // Entries are trimmed and matched without regard to case, blanks are skipped, and the
        // second USD is dropped while first-seen order is kept.
        Assert.Equal([new("USD", "840"), Eur], TwoCheckoutCurrencies.ParseList(" usd, ,EUR,USD", out var none));
        Assert.Null(none);
        // One unknown code empties the whole list and is handed back through the out parameter.
        Assert.Empty(TwoCheckoutCurrencies.ParseList("USD,XXX", out var unknown));
        Assert.Equal("XXX", unknown);
        Assert.Empty(TwoCheckoutCurrencies.ParseList(null, out _));
    }

    [Fact]
    public void Amounts_go_to_minor_units_only_when_positive_and_exact()
    {
        // A missing, zero or negative amount gives no minor value.
        Assert.Null(TwoCheckoutAmounts.ToMinor(null, Eur));
        Assert.Null(TwoCheckoutAmounts.ToMinor(0m, Eur));
        Assert.Null(TwoCheckoutAmounts.ToMinor(-1m, Eur));
        // 12.345 has three decimals, more than euro allows, so it is refused rather than rounded.
        Assert.Null(TwoCheckoutAmounts.ToMinor(12.345m, Eur));
        // decimal.MaxValue is too large to give a minor amount and is refused rather than
        // overflowing.
        Assert.Null(TwoCheckoutAmounts.ToMinor(decimal.MaxValue, Eur));
        // Yen has no decimals, so 1000 stays 1000, while 12.30 euro becomes 1230 cents.
        Assert.Equal(1000, TwoCheckoutAmounts.ToMinor(1000m, Jpy));
        Assert.Equal(1230, TwoCheckoutAmounts.ToMinor(12.30m, Eur));
        Assert.Equal(("1000", 12.05m), (TwoCheckoutAmounts.ToText(1000, Jpy), TwoCheckoutAmounts.ToDecimal(1205, Eur)));
        // ToText takes only positive minor amounts, so zero throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => TwoCheckoutAmounts.ToText(0, Eur));
    }

    [Fact]
    public void Identifiers_keep_to_their_forms_and_bounds()
    {
        // The reference is the fixed "hostpanel-" prefix followed by the invoice number; letters,
        // digits, underscore and dot pass unchanged.
        Assert.Equal("hostpanel-INV_1.a", TwoCheckoutIdentifiers.ExternalReferenceFor("INV_1.a"));
        // 51 characters is past the bound for the invoice part, and a space is refused outright.
        Assert.Throws<ArgumentException>(() => TwoCheckoutIdentifiers.ExternalReferenceFor(new string('a', 51)));
        Assert.Throws<ArgumentException>(() => TwoCheckoutIdentifiers.ExternalReferenceFor("INV 1"));
        // Recognition matches creation: up to 50 characters after the prefix, never none, and the
        // prefix is case-sensitive.
        Assert.True(TwoCheckoutIdentifiers.IsExternalReference("hostpanel-" + new string('a', 50)));
        Assert.False(TwoCheckoutIdentifiers.IsExternalReference("hostpanel-"));
        Assert.False(TwoCheckoutIdentifiers.IsExternalReference("Hostpanel-A"));
        // A RefNo is digits only, at most 20 of them, so a sign is refused.
        Assert.True(TwoCheckoutIdentifiers.IsRefNo(new string('9', 20)));
        Assert.False(TwoCheckoutIdentifiers.IsRefNo(new string('9', 21)));
        Assert.False(TwoCheckoutIdentifiers.IsRefNo("-1"));
        Assert.True(TwoCheckoutIdentifiers.IsMerchantCode(new string('M', 64)));
        Assert.False(TwoCheckoutIdentifiers.IsMerchantCode(new string('M', 65)));
        // Error codes are capital letters and digits on one line; lowercase text and a newline
        // both fail.
        Assert.True(TwoCheckoutIdentifiers.IsErrorCode("INVALID_AMOUNT2"));
        Assert.False(TwoCheckoutIdentifiers.IsErrorCode("invalid"));
        Assert.False(TwoCheckoutIdentifiers.IsErrorCode("A\nB"));
    }

    [Fact]
    public void Prefill_passes_only_details_that_pass_their_checks()
    {
        // Details are trimmed first, and any that fail a check come back null rather than altered.
        Assert.Equal("a@b.co", TwoCheckoutPrefill.Email(" a@b.co "));
        // A display-name form is refused, not reduced to its address.
        Assert.Null(TwoCheckoutPrefill.Email("Ann <a@b.co>"));
        Assert.Null(TwoCheckoutPrefill.Email(new string('a', 251) + "@b.co"));
        Assert.Equal("Ann Lee", TwoCheckoutPrefill.Name(" Ann Lee "));
        Assert.Null(TwoCheckoutPrefill.Name(new string('a', 101)));
        Assert.Null(TwoCheckoutPrefill.Name("Ann\nLee"));
        Assert.Null(TwoCheckoutPrefill.Phone(new string('1', 31)));
        // Country is two letters, upper-cased after trimming, and a digit fails it.
        Assert.Equal("GB", TwoCheckoutPrefill.Country(" gb "));
        Assert.Null(TwoCheckoutPrefill.Country("G1"));
        // Language keeps the part before the separator, lower-cased, and an unrecognised code
        // comes back null.
        Assert.Equal("en", TwoCheckoutPrefill.Language("EN_us"));
        Assert.Null(TwoCheckoutPrefill.Language("xx"));
    }

    [Fact]
    public void Product_names_fall_back_to_the_invoice_and_are_cleaned_and_bounded()
    {
        // A name that is blank or only whitespace falls back to "Invoice " plus the invoice
        // number.
        Assert.Equal("Invoice INV-1", TwoCheckoutProductNames.For(" \n", "INV-1"));
        // Semicolons and tabs become spaces, and the trailing one is trimmed away.
        Assert.Equal("a b c", TwoCheckoutProductNames.For("a;b\tc;", "INV-1"));
        // Long names are cut to 100 characters.
        Assert.Equal(new string('x', 100), TwoCheckoutProductNames.For(new string('x', 120), "INV-1"));
        // The emoji is two UTF-16 units that would end at 101. The cut drops the whole pair rather
        // than leave half of it, giving 99 characters.
        Assert.Equal(new string('x', 99), TwoCheckoutProductNames.For(new string('x', 99) + "😀", "INV-1"));
    }
}
