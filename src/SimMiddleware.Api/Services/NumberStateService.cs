/*
 * Runs a periodic maintenance loop over SIM card rows and bans. After a 60-second start delay,
 * each tick does four things in order: it frees numbers held in InUse for more than 20 minutes,
 * returns cooled-down numbers to Ready, lifts expired bans, and purges expired service-level
 * cooldowns. The first step feeds the second: a timed-out card is moved to Locked with a fresh
 * UpdatedAt, so the cooldown step picks it up about five minutes later, not in the same tick. Each
 * database step opens its own DI scope, so its AppDbContext and tracked entities live only for
 * that step.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Numbers;
using SimMiddleware.Infrastructure.Persistence;

namespace SimMiddleware.Api.Services;

/// <summary>
/// Фоновый сервис управления состояниями номеров.
/// Обрабатывает: timeout блокировок, cooldown, expired bans.
/// </summary>
public class NumberStateService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly NumberAllocator _allocator;
    private readonly CooldownService _cooldownService;
    private readonly ILogger<NumberStateService> _logger;

    /// <summary>
    /// The delay starts after a pass finishes, so the real period is 30 seconds plus the time the
    /// pass takes.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// A card locked at 10:00 counts as timed out only in a tick run after 10:20, because the
    /// comparison with the cutoff is strict.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan CooldownDuration = TimeSpan.FromMinutes(5);
    
    public NumberStateService(
        IServiceScopeFactory scopeFactory,
        NumberAllocator allocator,
        CooldownService cooldownService,
        ILogger<NumberStateService> logger)
    {
        _scopeFactory = scopeFactory;
        _allocator = allocator;
        _cooldownService = cooldownService;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Задержка перед первым запуском
        await Task.Delay(TimeSpan.FromSeconds(60), ct);

        while (!ct.IsCancellationRequested)
        {
            // An exception in any step is logged and skips the remaining steps of this tick; they
            // run again on the next tick.
            try
            {
                await ProcessTimeoutsAsync(ct);
                await ProcessCooldownsAsync(ct);
                await ProcessExpiredBansAsync(ct);
                await CleanupExpiredServiceCooldownsAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка в NumberStateService");
            }

            // This delay is outside the try, so cancellation here throws out of the loop and ends
            // the service.
            await Task.Delay(CheckInterval, ct);
        }
    }

    /// <summary>
    /// Timeout: номера в InUse дольше 20 минут освобождаются и уходят на кулдаун.
    /// </summary>
    private async Task ProcessTimeoutsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var cutoff = DateTimeOffset.UtcNow - LockTimeout;

     // All InUse rows are loaded, and the time filter below runs in memory.
     var inUse = await db.SimCards
            .Where(s => s.State == NumberState.InUse)
            .ToListAsync(ct);

        // A card whose LockedAt is null is never selected, because a lifted comparison with null
        // is false.
        var timedOut = inUse.Where(s => s.LockedAt < cutoff).ToList();

        foreach (var sim in timedOut)
        {
            _logger.LogWarning(
                "Timeout: {Phone} был заблокирован {Platform} с {LockedAt}",
                sim.Phone, sim.LockedBy, sim.LockedAt);

            if (sim.Phone != null)
            {
                // The allocator is told before the row changes are saved. A card without a phone
                // still has its state and lock fields reset.
                await _allocator.ReleaseNumberAsync(sim.Phone);
            }
            // With UpdatedAt set just below, this starts the cooldown. Timed out at 10:20:30, the
            // card returns to Ready at the first tick after 10:25:30.
            sim.State = NumberState.Locked; // Кулдаун
            sim.LockedBy = null;
            sim.LockedAt = null;
            sim.UpdatedAt = DateTimeOffset.UtcNow;
        }

        // When nothing timed out, nothing is saved or logged.
        if (timedOut.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Timeout: {Count} номеров разблокировано", timedOut.Count);
        }
    }

    /// <summary>
    /// Cooldown: Locked/Failed/Busy дольше 5 минут → Ready.
    /// </summary>
    private async Task ProcessCooldownsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var cutoff = DateTimeOffset.UtcNow - CooldownDuration;

      var inCooldown = await db.SimCards
            .Where(s => s.State == NumberState.Locked
                     || s.State == NumberState.Failed
                     || s.State == NumberState.Busy)
            .ToListAsync(ct);

        // Cards with no phone stay in their current state indefinitely. Example: a Failed card
        // with UpdatedAt 12:00 becomes Ready on the first tick after 12:05.
        var cooledDown = inCooldown.Where(s => s.UpdatedAt < cutoff && s.Phone != null).ToList();

        foreach (var sim in cooledDown)
        {
            sim.State = NumberState.Ready;
            sim.LockedBy = null;
            sim.LockedAt = null;
            sim.UpdatedAt = DateTimeOffset.UtcNow;
        }

        if (cooledDown.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Cooldown: {Count} номеров вернулись в Ready", cooledDown.Count);
        }
    }

    /// <summary>
    /// Expired bans: баны с истёкшим ExpiresAt автоматически снимаются, SimCard → Ready.
    /// </summary>
    private async Task ProcessExpiredBansAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var now = DateTimeOffset.UtcNow;

        // Every ban is loaded with its SimCard, so the check for other active bans below runs
        // against this in-memory list without extra queries.
        var allBans = await db.Bans
            .Include(b => b.SimCard)
            .ToListAsync(ct);

        // A null ExpiresAt means the ban never expires. An ExpiresAt equal to now counts as
        // expired.
        var expiredBans = allBans.Where(b => b.ExpiresAt != null && b.ExpiresAt <= now).ToList();

        foreach (var ban in expiredBans)
        {
            _logger.LogInformation(
                "Бан истёк: SimCard={SimCardId} Platform={Platform}",
                ban.SimCardId, ban.Platform);

            db.Bans.Remove(ban);

            // Если SimCard был заблокирован и других активных банов нет — вернуть в Ready
            if (ban.SimCard != null && ban.SimCard.State == NumberState.Banned)
            {
                // A ban is active if it is permanent or expires after now. Other bans expiring in
                // this same pass do not count, so a card whose two bans both expired returns to
                // Ready.
                var hasOtherActiveBans = allBans.Any(b =>
                    b.SimCardId == ban.SimCardId &&
                    b.Id != ban.Id &&
                    (b.ExpiresAt == null || b.ExpiresAt > now));

                // If another active ban remains, this ban row is still removed but the card stays
                // Banned.
                if (!hasOtherActiveBans)
                {
                    ban.SimCard.State = NumberState.Ready;
                    ban.SimCard.UpdatedAt = now;
                }
            }
        }

        if (expiredBans.Count > 0)
        {
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Expired bans: {Count} банов снято", expiredBans.Count);
        }
    }

    /// <summary>
    /// Очистка просроченных service-level cooldown записей.
    /// </summary>
    private async Task CleanupExpiredServiceCooldownsAsync()
    {
        // No cancellation token is passed, so this call cannot be cut short by shutdown.
        var removed = await _cooldownService.CleanupExpiredAsync();

        if (removed > 0)
        {
            _logger.LogInformation("Service cooldowns: {Count} просроченных записей удалено", removed);
        }
    }
}
