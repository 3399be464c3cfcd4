using System.Collections.Concurrent;

namespace SimMiddleware.Core.Numbers;

/// <summary>
/// In-memory локи номеров. Теряются при рестарте — PlatformPublisherService восстанавливает их из БД.
/// </summary>
public class InMemoryNumberLockService : INumberLockService
{
    private readonly ConcurrentDictionary<string, (string Owner, DateTimeOffset ExpiresAt)> _locks = new();
    /// <summary>
    /// Check and write must be one step. Without this lock, two owners could both see a free number
    /// and both take it.
    /// </summary>
    private readonly object _sync = new();

    public Task<bool> TryLockAsync(string phone, string owner, TimeSpan ttl)
    {
        lock (_sync)
        {
            if (_locks.TryGetValue(phone, out var current)
                && current.ExpiresAt > DateTimeOffset.UtcNow
                && current.Owner != owner)
                return Task.FromResult(false);

            // The same owner, or anyone after expiry, overwrites the entry. Re-locking restarts
            // the TTL from now.
            _locks[phone] = (owner, DateTimeOffset.UtcNow + ttl);
            return Task.FromResult(true);
        }
    }

    public Task<string?> GetLockOwnerAsync(string phone)
    {
        // Expired entries stay in the dictionary until overwritten or released, and read as no
        // owner.
        if (_locks.TryGetValue(phone, out var current) && current.ExpiresAt > DateTimeOffset.UtcNow)
            return Task.FromResult<string?>(current.Owner);
        return Task.FromResult<string?>(null);
    }

    public Task ReleaseAsync(string phone)
    {
        _locks.TryRemove(phone, out _);
        return Task.CompletedTask;
    }
}
