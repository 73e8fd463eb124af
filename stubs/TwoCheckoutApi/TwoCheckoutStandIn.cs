// Stand-in for 2Checkout, which cannot be reached from here: a small HTTP server on loopback that opens
// buy links, keeps the orders they make in memory and answers the REST API 6.0 calls the plug-in makes.
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Web;

namespace TwoCheckoutApi;

/// <summary>An order as 2Checkout keeps it, with the fields its API answers with.</summary>
public sealed class StandInOrder
{
    public required string RefNo { get; init; }
    public required string ExternalReference { get; init; }
    public required string Status { get; set; }
    public required string MerchantCode { get; init; }
    public required string Currency { get; init; }
    public required decimal NetDiscountedPrice { get; init; }
    public required bool TestOrder { get; init; }

    [JsonIgnore]
    public string ProductName { get; init; } = string.Empty;

    /// <summary>How much of the order has been refunded.</summary>
    [JsonIgnore]
    public decimal Refunded { get; set; }
}

/// <summary>2Checkout for one merchant, started on 127.0.0.1.</summary>
public sealed class TwoCheckoutStandIn(string merchantCode, string secretKey, string secretWord) : IDisposable
{
    private const string ApiPrefix = "/rest/6.0/";

    /// <summary>The buy-link parameters whose values the signature covers.</summary>
    private static readonly string[] SignedParameters =
        ["currency", "price", "prod", "qty", "type", "order-ext-ref", "return-url", "return-type"];

    private static readonly Regex AuthenticationPattern =
        new("code=\"(?<code>[^\"]*)\" date=\"(?<date>[^\"]*)\" hash=\"(?<hash>[^\"]*)\"");

    private readonly HttpListener _listener = new();
    private long _lastRefNo = 100_000_000;

    /// <summary>The orders, in the order they were made.</summary>
    public List<StandInOrder> Orders { get; } = [];

    /// <summary>Starts listening on 127.0.0.1; port 0 takes a free one.</summary>
    /// <returns>The stand-in's root address.</returns>
    public Uri Start(int port = 0)
    {
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        var root = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(root.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
        return root;
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var response = context.Response;
            try
            {
                using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = await reader.ReadToEndAsync();
                (int Status, object Answer) reply;
                lock (Orders)
                {
                    reply = Answer(context.Request, body);
                }

                response.StatusCode = reply.Status;
                response.ContentType = reply.Answer is string ? "text/plain; charset=utf-8" : "application/json";
                await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(
                    reply.Answer as string ?? JsonSerializer.Serialize(reply.Answer)));
            }
            catch (Exception failure)
            {
                Console.Error.WriteLine($"2Checkout stand-in: {context.Request.Url}: {failure}");
                response.StatusCode = 500;
            }

            response.Close();
        }
    }

    private (int, object) Answer(HttpListenerRequest request, string body)
    {
        var path = request.Url!.AbsolutePath;
        var query = HttpUtility.ParseQueryString(request.Url.Query);
        if (path == "/checkout/buy/")
        {
            return Buy(query);
        }

        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts is ["ipn", var paid])
        {
            return Find(paid) is { } order ? (200, Ipn(order)) : NotFound();
        }

        if (!path.StartsWith(ApiPrefix, StringComparison.Ordinal))
        {
            return NotFound();
        }

        if (!Authenticated(request.Headers["X-Avangate-Authentication"]))
        {
            return (401, Error("AUTHENTICATION_ERROR", "The merchant code or the hash does not match."));
        }

        return (request.HttpMethod, parts[2..]) switch
        {
            ("GET", ["orders"]) => Search(query),
            ("GET", ["orders", var refNo]) => Find(refNo) is { } order ? (200, order) : NotFound(),
            ("POST", ["orders", var refNo, "refund"]) => Refund(refNo, body),
            _ => NotFound(),
        };
    }

    /// <summary>The buyer opens a buy link and pays: the link's signature must match its values.</summary>
    private (int, object) Buy(NameValueCollection query)
    {
        var basis = string.Concat(SignedParameters
            .Where(name => query[name] is not null)
            .Order(StringComparer.Ordinal)
            .Select(name => Serialize(query[name]!)));
        if (query["merchant"] != merchantCode || !SameHex(Hmac(secretWord, basis), query["signature"]))
        {
            return (403, "The buy link's merchant or signature does not match.");
        }

        if (!decimal.TryParse(query["price"], NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var price)
            || price <= 0 || query["currency"] is not { Length: 3 } currency || query["order-ext-ref"] is not { } reference)
        {
            return (400, "The buy link has no price, currency or order-ext-ref.");
        }

        var order = new StandInOrder
        {
            RefNo = (++_lastRefNo).ToString(CultureInfo.InvariantCulture),
            ExternalReference = reference,
            Status = "COMPLETE",
            MerchantCode = merchantCode,
            Currency = currency,
            NetDiscountedPrice = price,
            TestOrder = query["test"] == "1",
            ProductName = query["prod"] ?? string.Empty,
        };
        Orders.Add(order);
        return (200, order.RefNo);
    }

    private (int, object) Search(NameValueCollection query)
    {
        var page = int.TryParse(query["Page"], out var p) && p > 0 ? p : 1;
        var limit = int.TryParse(query["Limit"], out var l) && l > 0 ? l : 10;
        var tests = query["IncludeTestOrders"] ?? "NO";
        var items = Orders
            .Where(o => query["ExternalRefNo"] is not { } reference || o.ExternalReference == reference)
            .Where(o => tests == "YES" || o.TestOrder == (tests == "ONLY"))
            .Skip((page - 1) * limit)
            .Take(limit)
            .ToList();
        return (200, new { Items = items, Pagination = new { Page = page, Limit = limit, Count = items.Count } });
    }

    /// <summary>Refunds up to what is left of a complete order; all of it marks the order refunded.</summary>
    private (int, object) Refund(string refNo, string body)
    {
        if (Find(refNo) is not { } order)
        {
            return NotFound();
        }

        decimal amount;
        try
        {
            amount = JsonDocument.Parse(body).RootElement.GetProperty("amount").GetDecimal();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return (400, Error("INVALID_REQUEST", "The refund needs an amount."));
        }

        if (order.Status != "COMPLETE")
        {
            return (400, Error("ORDER_NOT_REFUNDABLE", "Only a complete order can be refunded."));
        }

        if (amount <= 0 || amount > order.NetDiscountedPrice - order.Refunded)
        {
            return (400, Error("INVALID_AMOUNT", "The amount is more than what is left to refund."));
        }

        order.Refunded += amount;
        if (order.Refunded == order.NetDiscountedPrice)
        {
            order.Status = "REFUND";
        }

        return (200, true);
    }

    /// <summary>The notification 2Checkout posts for an order, signed with the secret key.</summary>
    private string Ipn(StandInOrder order)
    {
        string[][] fields =
        [
            ["IPN_PID[]", "1"], ["IPN_PNAME[]", order.ProductName],
            ["IPN_DATE", DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)],
            ["REFNO", order.RefNo], ["REFNOEXT", order.ExternalReference], ["ORDERSTATUS", order.Status],
            ["CURRENCY", order.Currency], ["IPN_TOTALGENERAL", order.NetDiscountedPrice.ToString(CultureInfo.InvariantCulture)],
        ];
        var signature = Hmac(secretKey, string.Concat(fields.Select(f => Serialize(f[1]))));
        return string.Join("&", fields.Append(["SIGNATURE_SHA2_256", signature])
            .Select(f => HttpUtility.UrlEncode(f[0]) + "=" + HttpUtility.UrlEncode(f[1])));
    }

    private bool Authenticated(string? header)
    {
        var match = AuthenticationPattern.Match(header ?? string.Empty);
        var code = match.Groups["code"].Value;
        return match.Success && code == merchantCode
            && SameHex(Hmac(secretKey, Serialize(code) + Serialize(match.Groups["date"].Value)), match.Groups["hash"].Value);
    }

    private StandInOrder? Find(string refNo) => Orders.FirstOrDefault(o => o.RefNo == refNo);

    private static (int, object) NotFound() => (404, Error("NOT_FOUND", "There is nothing here."));

    private static object Error(string code, string message) => new Dictionary<string, string>
    {
        ["error_code"] = code,
        ["message"] = message,
    };

    private static string Serialize(string value) => Encoding.UTF8.GetByteCount(value) + value;

    /// <summary>The lowercase hex HMAC-SHA256 of the message, as 2Checkout signs with its secrets.</summary>
    public static string Hmac(string key, string message) => Convert.ToHexStringLower(
        HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(message)));

    private static bool SameHex(string expected, string? given) => given is not null
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(given.ToLowerInvariant()));
}
