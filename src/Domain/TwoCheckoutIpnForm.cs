using System;
using System.Collections.Generic;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;

/// <summary>The IPN body after decoding, which is all the verification works on.</summary>
/// <remarks>
/// Pairs rather than a map, since a repeated name occurs: fields such as <c>IPN_PID[]</c> are sent once
/// per product line.
/// </remarks>
internal sealed class TwoCheckoutIpnForm
{
    private TwoCheckoutIpnForm(IReadOnlyList<KeyValuePair<string, string>> fields) => Fields = fields;

    public IReadOnlyList<KeyValuePair<string, string>> Fields { get; }

    /// <summary>Reads an <c>application/x-www-form-urlencoded</c> body in its given order.</summary>
    public static TwoCheckoutIpnForm Parse(ReadOnlySpan<byte> body)
    {
        // Split before decoding, since a value may itself contain an encoded '&' or '='.
        var fields = new List<KeyValuePair<string, string>>();
        // Empty pieces from "&&" or a trailing '&' are skipped. The body is read as UTF-8.
        foreach (var pair in System.Text.Encoding.UTF8.GetString(body).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the first '=' splits, so "a=b=c" gives value "b=c". A piece with no '=' becomes
            // a name with an empty value.
            var equals = pair.IndexOf('=');
            var name = Decode(equals < 0 ? pair : pair[..equals]);
            var value = equals < 0 ? string.Empty : Decode(pair[(equals + 1)..]);

            // A field with an empty name, such as "=x", is dropped.
            if (name.Length > 0)
            {
                fields.Add(new(name, value));
            }
        }

        return new(fields);
    }

    /// <summary>The first value sent under a name, or <see langword="null"/> when it was not sent.</summary>
    public string? First(string name)
    {
        // Linear scan, so the first occurrence wins when a name repeats.
        foreach (var field in Fields)
        {
            if (string.Equals(field.Key, name, StringComparison.Ordinal))
            {
                return field.Value;
            }
        }

        return null;
    }

    /// <summary>Undoes the encoding of one name or value; a space arrives as <c>+</c> in a form body.</summary>
    private static string Decode(string token) => Uri.UnescapeDataString(token.Replace('+', ' '));
}
