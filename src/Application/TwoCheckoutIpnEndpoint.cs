namespace Renrelia.Hostpanel.Plugins.TwoCheckout.Application;

using System.Net;
using System.Text;
using global::Hostpanel.Sdk.Plugins.Endpoints;
using global::Hostpanel.Sdk.Plugins.Host;
using Renrelia.Hostpanel.Plugins.TwoCheckout.Domain;
using Microsoft.Extensions.Logging;

/// <summary>The page at which 2Checkout posts its notifications about what has been done with an Order.</summary>
internal sealed class TwoCheckoutIpnEndpoint
{
    private const string TextContentType = "text/plain; charset=utf-8";
    private const string UnverifiedBody = "<EPAYMENT>Error. Cannot verify signature.</EPAYMENT>";
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>Initializes a new instance of the <see cref="TwoCheckoutIpnEndpoint"/> class.</summary>
    /// <param name="time">The time provider.</param>
    /// <param name="logger">The logger.</param>
    public TwoCheckoutIpnEndpoint(TimeProvider time, ILogger logger)
    {
        _time = time;
        _logger = logger;
    }

    /// <summary>Checks a notification, asks the host to read again an Order whose external reference is one of this
    /// plugin's own, and answers with 2Checkout's required acknowledgement.</summary>
    /// <param name="call">The call from 2Checkout.</param>
    /// <param name="secretKey">The Secret Key of the store the notification is signed with, which is that store's and
    /// none other.</param>
    /// <param name="ct">Cancels the handling.</param>
    /// <returns>The acknowledgement, or a refusal where the signature does not verify.</returns>
    public async Task<PluginReply> HandleAsync(PluginCall call, string secretKey, CancellationToken ct)
    {
        TwoCheckoutIpnForm form = TwoCheckoutIpnForm.Parse(call.Body.Span);
        // Nothing in the form is acted on before its signature verifies.
        if (!TwoCheckoutIpnSignatures.IsValid(form, secretKey))
        {
            _logger.LogWarning("A 2Checkout notification was refused because its signature does not verify");
            // A refused notification gets 403 and the fixed error body, and the host is never
            // asked to read anything.
            return Text(HttpStatusCode.Forbidden, UnverifiedBody);
        }

        string? externalReference = form.First(TwoCheckoutIpnFields.ExternalReference);
        // Only a reference in this plugin's own form is passed on, and only where the host offers
        // the payment API. In every other case the notification is still acknowledged. The
        // notification only prompts a fresh read, and its content sets no status.
        if (TwoCheckoutIdentifiers.IsExternalReference(externalReference) && call.Host is IPluginHostPaymentApi host)
        {
            await host.RequestOrderReadAsync(externalReference, ct);
        }

        // The acknowledgement is signed with the same key. The time comes from the TimeProvider,
        // so a test can fix it.
        return Text(
            HttpStatusCode.OK,
            TwoCheckoutIpnSignatures.Acknowledgement(form, secretKey, _time.GetUtcNow()));
    }

    private static PluginReply Text(HttpStatusCode status, string body) =>
        PluginReply.Raw((int)status, Encoding.UTF8.GetBytes(body), TextContentType);
}
