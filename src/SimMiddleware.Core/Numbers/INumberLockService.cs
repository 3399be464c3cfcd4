namespace SimMiddleware.Core.Numbers;

/// <summary>Лок номера за платформой на время заказа.</summary>
public interface INumberLockService
{
    /// <summary>Лочит номер за owner на ttl; false, если номер держит другой владелец.</summary>
    Task<bool> TryLockAsync(string phone, string owner, TimeSpan ttl);

    /// <summary>Владелец действующего лока или null.</summary>
    Task<string?> GetLockOwnerAsync(string phone);

    /// <summary>
    /// There is no owner argument, so any caller can free a number whichever platform holds it.
    /// </summary>
    Task ReleaseAsync(string phone);
}
