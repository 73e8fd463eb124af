// Stand-in for the host's SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in uses.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a payment gateway plug-in: its identity and its settings in the host's configuration.</summary>
public abstract class PaymentGatewayBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        _pluginId = pluginId;
        _configuration = configuration;
    }

    /// <summary>The plug-in's setting as the host keeps it, under <c>Plugins:&lt;pluginId&gt;:&lt;key&gt;</c>.</summary>
    protected string? GetConfig(string key) => _configuration[$"Plugins:{_pluginId}:{key}"];
}
