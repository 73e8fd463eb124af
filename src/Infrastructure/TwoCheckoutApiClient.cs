using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Exceptions;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain.Enums;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Infrastructure;

/// <summary>2Checkout's REST API 6.0, every call signed with the merchant code and the secret key.</summary>
internal sealed class TwoCheckoutApiClient : ITwoCheckoutApi
{
    /// <summary>Where the API is, unless the host set a base address on the client.</summary>
    public static readonly Uri DefaultBaseAddress = new("https://api.2checkout.com/rest/6.0/");

    private const string AuthenticationHeader = "X-Avangate-Authentication";
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";
    private const int PageSize = 50;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly TwoCheckoutClientOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    public TwoCheckoutApiClient(HttpClient http, TwoCheckoutClientOptions options, TimeProvider time, ILogger logger)
    {
        _http = http;
        _options = options;
        _time = time;
        _logger = logger;
    }

    public async Task<IReadOnlyList<TwoCheckoutOrder>> FindOrdersAsync(
        string externalReference, TwoCheckoutMode mode, CancellationToken ct)
    {
        var include = TwoCheckoutModes.IsTest(mode) ? "ONLY" : "NO";
        var orders = new List<TwoCheckoutOrder>();
        for (var page = 1; ; page++)
        {
            var answer = await CallAsync<TwoCheckoutOrderPageWire>(HttpMethod.Get,
                $"orders/?ExternalRefNo={Uri.EscapeDataString(externalReference)}&IncludeTestOrders={include}" +
                $"&Page={page}&Limit={PageSize}", null, ct);
            orders.AddRange(answer!.Items ?? []);
            // A page shorter than asked for is the last one.
            if ((answer.Pagination?.Count ?? 0) < PageSize)
            {
                return orders;
            }
        }
    }

    public Task<TwoCheckoutOrder?> GetOrderAsync(string refNo, CancellationToken ct) =>
        CallAsync<TwoCheckoutOrder>(HttpMethod.Get, $"orders/{Uri.EscapeDataString(refNo)}/", null, ct, notFoundIsNull: true);

    public async Task RefundOrderAsync(
        string refNo, long amountMinor, TwoCheckoutCurrency currency, string reason, CancellationToken ct)
    {
        var body = new { amount = TwoCheckoutAmounts.ToDecimal(amountMinor, currency), reason };
        if (!await CallAsync<bool>(HttpMethod.Post, $"orders/{Uri.EscapeDataString(refNo)}/refund/", body, ct))
        {
            throw Failed(TwoCheckoutFailureKind.Unreadable, HttpStatusCode.OK, "2Checkout did not confirm the refund.");
        }
    }

    public Task CheckCredentialsAsync(CancellationToken ct) =>
        CallAsync<TwoCheckoutOrderPageWire>(HttpMethod.Get, "orders/?Page=1&Limit=1", null, ct);

    private async Task<T?> CallAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct,
        bool notFoundIsNull = false)
    {
        using var request = new HttpRequestMessage(method, new Uri(_http.BaseAddress ?? DefaultBaseAddress, path));
        request.Headers.TryAddWithoutValidation(AuthenticationHeader, Authentication());
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: Json);
        }

        try
        {
            using var response = await _http.SendAsync(request, ct);
            if (notFoundIsNull && response.StatusCode == HttpStatusCode.NotFound)
            {
                return default;
            }

            if (!response.IsSuccessStatusCode)
            {
                throw await FailureAsync(response, ct);
            }

            return await response.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new JsonException("The answer is empty.");
        }
        catch (HttpRequestException failure)
        {
            throw Failed(TwoCheckoutFailureKind.Unreachable, null, "2Checkout could not be reached.", failure);
        }
        catch (TaskCanceledException failure) when (!ct.IsCancellationRequested)
        {
            throw Failed(TwoCheckoutFailureKind.Timeout, null, "2Checkout did not answer in time.", failure);
        }
        catch (JsonException failure)
        {
            throw Failed(TwoCheckoutFailureKind.Unreadable, null, "2Checkout's answer could not be read.", failure);
        }
    }

    /// <summary>The signed header: the merchant code and the UTC date, hashed with the secret key.</summary>
    private string Authentication()
    {
        var date = _time.GetUtcNow().UtcDateTime.ToString(DateFormat, CultureInfo.InvariantCulture);
        var hash = TwoCheckoutSignatures.ForApi(_options.MerchantCode, date, _options.SecretKey);
        return $"code=\"{_options.MerchantCode}\" date=\"{date}\" hash=\"{hash}\" algo=\"sha256\"";
    }

    private async Task<TwoCheckoutApiException> FailureAsync(HttpResponseMessage response, CancellationToken ct)
    {
        string? code = null;
        try
        {
            code = (await response.Content.ReadFromJsonAsync<TwoCheckoutErrorWire>(Json, ct))?.ErrorCode;
        }
        catch (JsonException)
        {
            // An error body that is not 2Checkout's JSON still leaves the status to go by.
        }

        var status = (int)response.StatusCode;
        var message = $"2Checkout answered {status}" + (TwoCheckoutIdentifiers.IsErrorCode(code) ? $" ({code})." : ".");
        return Failed(status is >= 400 and < 500 ? TwoCheckoutFailureKind.Refused : TwoCheckoutFailureKind.ServerError,
            response.StatusCode, message);
    }

    private TwoCheckoutApiException Failed(
        TwoCheckoutFailureKind kind, HttpStatusCode? status, string message, Exception? inner = null)
    {
        _logger.LogWarning("A 2Checkout call failed ({Kind}): {Message}", kind, message);
        return new TwoCheckoutApiException(kind, status, message, inner);
    }
}
