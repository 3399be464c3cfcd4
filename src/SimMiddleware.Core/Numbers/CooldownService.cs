/*
 * Stores and expires per-phone, per-service cooldowns in the database. This singleton opens its
 * own DI scope on each call to get a scoped DbContext, then saves or deletes. A new cooldown
 * expires 24 hours after the call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SimMiddleware.Core.Domain;

namespace SimMiddleware.Core.Numbers;

/// <summary>Кулдауны номер+сервис после завершённого заказа: аллокатор не выдаёт номер под тот же сервис.</summary>
public class CooldownService
{
    public static readonly TimeSpan Duration = TimeSpan.FromHours(24);

    private readonly IServiceScopeFactory _scopeFactory;

    public CooldownService(IServiceScopeFactory scopeFactory) { _scopeFactory = scopeFactory; }

    public async Task AddCooldownAsync(string phone, string service, string platform)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DbContext>();
        db.Set<ServiceCooldown>().Add(new ServiceCooldown
        {
            Phone = phone,
            Service = service,
            Platform = platform,
            ExpiresAt = DateTimeOffset.UtcNow + Duration
        });
        await db.SaveChangesAsync();
    }

    /// <summary>Удаляет просроченные кулдауны, возвращает их число.</summary>
    public async Task<int> CleanupExpiredAsync()
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DbContext>();
        var now = DateTimeOffset.UtcNow;
        // ExecuteDeleteAsync issues one DELETE without loading entities; a row whose ExpiresAt
        // equals now already counts as expired.
        return await db.Set<ServiceCooldown>().Where(c => c.ExpiresAt <= now).ExecuteDeleteAsync();
    }
}
