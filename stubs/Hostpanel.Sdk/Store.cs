// Stand-in for the host's SDK (Hostpanel.Sdk), which no registry serves: only what the plug-in uses,
// with one in-memory store for the example host and the tests.
namespace Hostpanel.Sdk.Plugins.Store;

/// <summary>The plug-in's own key-value store in the host.</summary>
public interface IPluginStore
{
    Task<string?> GetAsync(string key, CancellationToken ct);

    Task SetAsync(string key, string value, CancellationToken ct);
}

/// <summary>A store that can create an entry only when it is absent, and keep an entry for a set time.</summary>
public interface IPluginStoreAdvanced : IPluginStore
{
    /// <returns>Whether the entry was written; false when one was already there.</returns>
    Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan? timeToLive = null, CancellationToken ct = default);

    Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct);
}

/// <summary>The store holds as many entries as the host allows the plug-in.</summary>
public sealed class PluginStoreQuotaException(string message) : Exception(message);

public static class PluginStoreLimits
{
    /// <summary>The longest time an entry may be kept for.</summary>
    public static TimeSpan MaxTimeToLive { get; } = TimeSpan.FromDays(365);
}

/// <summary>An in-memory plug-in store holding at most <paramref name="capacity"/> entries.</summary>
public sealed class InMemoryPluginStore(int capacity = int.MaxValue) : IPluginStoreAdvanced
{
    private readonly Dictionary<string, (string Value, DateTimeOffset? Expires)> _entries = new(StringComparer.Ordinal);

    public Task<string?> GetAsync(string key, CancellationToken ct)
    {
        lock (_entries)
        {
            return Task.FromResult(Live(key)?.Value);
        }
    }

    public Task SetAsync(string key, string value, CancellationToken ct) => Write(key, value, null, onlyIfAbsent: false);

    public Task SetAsync(string key, string value, TimeSpan timeToLive, CancellationToken ct) =>
        Write(key, value, timeToLive, onlyIfAbsent: false);

    public Task<bool> SetIfAbsentAsync(string key, string value, TimeSpan? timeToLive = null, CancellationToken ct = default) =>
        Write(key, value, timeToLive, onlyIfAbsent: true);

    private Task<bool> Write(string key, string value, TimeSpan? timeToLive, bool onlyIfAbsent)
    {
        if (timeToLive <= TimeSpan.Zero || timeToLive > PluginStoreLimits.MaxTimeToLive)
        {
            throw new ArgumentOutOfRangeException(nameof(timeToLive), timeToLive, "Not a time the store keeps entries for.");
        }

        lock (_entries)
        {
            var present = Live(key) is not null;
            if (present && onlyIfAbsent)
            {
                return Task.FromResult(false);
            }

            if (!present && _entries.Count >= capacity)
            {
                throw new PluginStoreQuotaException("The plug-in store is full.");
            }

            _entries[key] = (value, DateTimeOffset.UtcNow + timeToLive);
            return Task.FromResult(true);
        }
    }

    private (string Value, DateTimeOffset? Expires)? Live(string key)
    {
        if (!_entries.TryGetValue(key, out var entry))
        {
            return null;
        }

        if (entry.Expires <= DateTimeOffset.UtcNow)
        {
            _entries.Remove(key);
            return null;
        }

        return entry;
    }
}
