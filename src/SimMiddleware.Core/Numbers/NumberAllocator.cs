using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Core.Numbers;

/// <summary>
/// Решает, можно ли отдать номер платформе: SIM существует, нет активного бана на платформу,
/// нет кулдауна по сервису, лок свободен (берётся на 20 минут).
/// </summary>
public class NumberAllocator
{
    /// <summary>
    /// A repeat request from the same platform re-locks and restarts these 20 minutes.
    /// </summary>
    public static readonly TimeSpan LockTtl = TimeSpan.FromMinutes(20);

    private readonly INumberLockService _lockService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<NumberAllocator> _logger;

    public NumberAllocator(INumberLockService lockService, IServiceScopeFactory scopeFactory, ILogger<NumberAllocator> logger)
    {
        _lockService = lockService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// Checks run as SIM, bans, cooldown, then lock last, so a rejected request never takes the
    /// lock. request.Phone is rewritten in place.
    /// </summary>
    public async Task<NumberResponse> HandleNumberRequestAsync(NumberRequest request)
    {
        // OnlineSIM присылает номер без "+": в БД и локах номера хранятся как +E.164
        if (!request.Phone.StartsWith('+'))
            request.Phone = "+" + request.Phone;

        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DbContext>();
        var now = DateTimeOffset.UtcNow;

        var sim = await db.Set<SimCard>().FirstOrDefaultAsync(s => s.Phone == request.Phone);
        if (sim == null)
            return Reject(request, "Номер не найден");

        // A ban with null Platform covers every platform; a null ExpiresAt never expires.
        var banned = await db.Set<Ban>().AnyAsync(b =>
            b.SimCardId == sim.Id
            && (b.Platform == null || b.Platform == request.Platform)
            && (b.ExpiresAt == null || b.ExpiresAt > now));
        if (banned)
            return Reject(request, "Номер забанен");

        // Without a service there is nothing to match, so the cooldown check is skipped.
        if (request.Service != null)
        {
            var cooldown = await db.Set<ServiceCooldown>().AnyAsync(c =>
                c.Phone == request.Phone && c.Service == request.Service && c.ExpiresAt > now);
            if (cooldown)
                return Reject(request, $"Кулдаун по сервису {request.Service}");
        }

        if (!await _lockService.TryLockAsync(request.Phone, request.Platform, LockTtl))
        {
            // This is read after the failed attempt. The lock can expire in between, which leaves
            // the owner empty in the reason.
            var owner = await _lockService.GetLockOwnerAsync(request.Phone);
            return Reject(request, $"Номер занят ({owner})");
        }

        _logger.LogInformation("Номер {Phone} выдан {Platform} (service={Service}, order={OrderId})",
            request.Phone, request.Platform, request.Service, request.OrderId);
        return new NumberResponse { Accepted = true };
    }

    public Task ReleaseNumberAsync(string phone) => _lockService.ReleaseAsync(phone);

    private NumberResponse Reject(NumberRequest request, string reason)
    {
        _logger.LogInformation("Отказ {Platform} по {Phone}: {Reason}", request.Platform, request.Phone, reason);
        return new NumberResponse { Accepted = false, RejectReason = reason };
    }
}
