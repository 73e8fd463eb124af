// Stand-in for the host's SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>The host's payment services a plug-in may call.</summary>
public interface IPluginHostPaymentApi
{
    /// <summary>Asks the host to read the payment with this gateway order id again.</summary>
    Task RequestOrderReadAsync(string externalReference, CancellationToken ct);
}
