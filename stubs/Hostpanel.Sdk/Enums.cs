// Stand-in for the host's SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in uses.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum GatewayPaymentState
{
    Awaiting,
    Authentic,
    Unexpected,
    Cancelled,
}

public enum PluginHealth
{
    Healthy,
    Warning,
    Error,
}

/// <summary>Where a call to a plug-in's endpoint comes from.</summary>
public enum PluginArea
{
    Admin,
    IpnCallback,
}
