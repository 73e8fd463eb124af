// Stand-in for the host's SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in uses.
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plug-in that answers calls the host routes to it.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>A call routed to the plug-in: its area, its raw body and the host that routed it.</summary>
public sealed record PluginCall(PluginArea Area, ReadOnlyMemory<byte> Body, object? Host);

/// <summary>What the host sends back for the plug-in.</summary>
public sealed record PluginReply(int Status, byte[] Body, string ContentType)
{
    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);

    /// <summary>A problem answer that names only its code.</summary>
    public static PluginReply Problem(int status, string code) =>
        new(status, Encoding.UTF8.GetBytes($"{{\"status\":{status},\"code\":\"{code}\"}}"), "application/problem+json");
}
