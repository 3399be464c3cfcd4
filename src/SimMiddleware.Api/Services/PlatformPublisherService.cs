/*
 * Runs in the background: it connects every platform connector, then repeatedly offers the SIM
 * cards that are ready and not locked to each connected platform, and reconnects platforms that
 * dropped. Platform number requests go to NumberAllocator, and each accepted request is also
 * written to the database as a lock, so the in-memory lock service and the SimCards table stay
 * aligned. At startup, the in-memory locks are first rebuilt from those database rows, which is
 * why hydration runs before any platform connects. Earnings arrive in two ways, as pushed events
 * from two connectors and as a five-minute poll of the SimAggregator connector, and both are
 * upserted into the Earnings table. Each database step opens its own DI scope, so no DbContext is
 * shared across loop iterations or event handlers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Modems;
using SimMiddleware.Core.Numbers;
using SimMiddleware.Core.Platforms;
using SimMiddleware.Infrastructure.Persistence;
using SimMiddleware.Platforms.HeroSms;
using SimMiddleware.Platforms.OnlineSim;
using SimMiddleware.Platforms.SimAggregator;

namespace SimMiddleware.Api.Services;

/// <summary>
/// Background-сервис: поллинг свободных номеров + публикация на платформы.
/// Частота поллинга зависит от загрузки:
///   - Есть активные заказы (Locked/Received) → каждые 3 секунды
///   - Тишина → каждые 30 секунд (почти нулевая нагрузка)
/// </summary>
public class PlatformPublisherService : BackgroundService
{
    /// <summary>
    /// The service keeps these dependencies for its whole lifetime; only AppDbContext is resolved
    /// per operation through _scopeFactory.
    /// </summary>
    private readonly ModemManager _modemManager;
    private readonly IEnumerable<IPlatformConnector> _platforms;
    private readonly NumberAllocator _allocator;
    private readonly INumberLockService _lockService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<PlatformPublisherService> _logger;

    /// <summary>
    /// HasActiveOrdersAsync picks between these two intervals after each loop iteration.
    /// </summary>
    private static readonly TimeSpan ActiveInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan IdleInterval = TimeSpan.FromSeconds(30);

    // Backoff для reconnect
    private const int MaxBackoffSeconds = 300; // максимум 5 минут между попытками

    // Circuit breaker per platform
    private readonly Dictionary<string, CircuitBreaker> _circuitBreakers = new();

    // Reconnect tracking per platform
    private readonly Dictionary<string, int> _reconnectAttempts = new();
    /// <summary>
    /// A platform has no entry here until its first reconnect attempt, so that first attempt skips
    /// the backoff check and runs at once.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastReconnectAt = new();

    // Earnings polling: раз в 5 минут опрашиваем SA cloud
    private DateTimeOffset _lastSaEarningsPoll = DateTimeOffset.MinValue;
    /// <summary>
    /// Starting at MinValue makes the first call to PollSaEarningsIfDueAsync poll immediately.
    /// </summary>
    private static readonly TimeSpan SaEarningsInterval = TimeSpan.FromMinutes(5);

    public PlatformPublisherService(
        ModemManager modemManager,
        IEnumerable<IPlatformConnector> platforms,
        NumberAllocator allocator,
        INumberLockService lockService,
        IServiceScopeFactory scopeFactory,
        ILogger<PlatformPublisherService> logger)
    {
        _modemManager = modemManager;
        _platforms = platforms;
        _allocator = allocator;
        _lockService = lockService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    /// <summary>
    /// The order of steps matters: wait 30 seconds, rebuild locks, wire handlers and connect each
    /// platform, then loop. Cancelling during any Task.Delay throws OperationCanceledException,
    /// which ends the method.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Ждём пока ComPortScanner закончит первый скан
        await Task.Delay(TimeSpan.FromSeconds(30), ct);

        // Гидратация in-memory локов из БД (after restart)
        await HydrateLocksFromDbAsync(ct);

        // Each breaker is keyed by PlatformName. If two connectors share a name, the later one
        // replaces the earlier breaker.
        foreach (var platform in _platforms)
        {
            // The breaker must exist before ConnectAsync, because the publish and reconnect paths
            // read it through the dictionary indexer and would throw on a missing key.
            _circuitBreakers[platform.PlatformName] = new CircuitBreaker(
                failureThreshold: 5, timeout: TimeSpan.FromSeconds(30));

            // Подписка на запросы номера от платформ
            platform.OnNumberRequested += async request =>
            {
                // The allocator decides the request. The database lock is written only when it
                // accepts, and the result is always returned to the platform.
                var result = await _allocator.HandleNumberRequestAsync(request);
                if (result.Accepted)
                {
                    // Лочим SIM в БД чтобы SIM-reset-monitor не перезагрузил модем
                    await LockSimInDbAsync(request.Phone, request.Platform);
                    _logger.LogInformation("LOCK: {Phone} → {Platform} (заказ)", request.Phone, request.Platform);
                }
                return result;
            };

            // Earnings от HeroSMS (WebSocket push)
            if (platform is HeroSmsConnector heroConn)
            {
                // The handler is fire-and-forget. UpsertEarningsAsync catches its own exceptions,
                // so a failed write only produces a log entry.
                heroConn.OnEarningsReceived += (earnings) =>
                {
                    _ = UpsertEarningsAsync(earnings, "herosms");
                };
            }

            // Earnings от OnlineSIM (WebSocket push при incoming SMS)
            if (platform is OnlineSimConnector onlineConn)
            {
                // This is also fire-and-forget. The phone number is normalised to a leading '+'
                // inside the handler.
                onlineConn.OnEarningReceived += (phone, service, sumUsd, incomeUsd) =>
                {
                    _ = HandleOnlineSimEarningAsync(phone, service, sumUsd, incomeUsd);
                };
            }

            // A failed connection does not stop startup. The platform keeps IsConnected false, so
            // ReconnectDisconnectedAsync picks it up in the loop.
            try
            {
                await platform.ConnectAsync(ct);
                // ConnectAsync can return without connecting, so success is recorded only when
                // IsConnected is true. A silent non-connect records neither success nor failure.
                if (platform.IsConnected)
                    _circuitBreakers[platform.PlatformName].RecordSuccess();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка подключения к {Platform}", platform.PlatformName);
                _circuitBreakers[platform.PlatformName].RecordFailure();
            }
        }

        // One failed iteration is logged and the loop carries on. HasActiveOrdersAsync and
        // Task.Delay run even after an exception.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Переподключение отключённых платформ
                await ReconnectDisconnectedAsync(ct);

                await PublishAvailableNumbersAsync(ct);

                // Earnings: SA cloud poll раз в 5 минут
                await PollSaEarningsIfDueAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка в цикле публикации");
            }

            // Адаптивный интервал: чаще при активных заказах
            var hasOrders = await HasActiveOrdersAsync(ct);
            // For example, one SIM in state Locked or Received gives a 3-second delay. Otherwise
            // the delay is 30 seconds.
            var delay = hasOrders ? ActiveInterval : IdleInterval;
            await Task.Delay(delay, ct);
        }
    }

    /// <summary>
    /// The method reads the Ready and Published SIMs that have a phone and drops those with an
    /// in-memory lock owner. It sends the same list to every connected platform whose breaker
    /// allows it, then marks Ready rows as Published if any platform succeeded.
    /// </summary>
    private async Task PublishAvailableNumbersAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Только готовые номера (State = Ready или Published)
        var readySims = await db.SimCards
            .Where(s => s.State == NumberState.Ready || s.State == NumberState.Published)
            .Where(s => s.Phone != null)
            .ToListAsync(ct);

        // With no candidates, the method returns early and no platform is called.
        if (readySims.Count == 0)
        {
            _logger.LogDebug("Нет доступных номеров для публикации");
            return;
        }

        // Фильтруем уже залоченные номера — они на платформе, не публикуем
        var availableSims = new List<SimCard>();
        // Lock owners are checked one by one with a separate await per phone.
        foreach (var sim in readySims)
        {
            var lockOwner = await _lockService.GetLockOwnerAsync(sim.Phone!);
            if (lockOwner == null)
                availableSims.Add(sim);
        }

        // For example, with 10 ready SIMs of which 3 are locked, this gives 3 and availableSims
        // holds 7.
        var filtered = readySims.Count - availableSims.Count;
        if (filtered > 0)
            _logger.LogDebug("Отфильтровано {Count} залоченных номеров из публикации", filtered);

        if (availableSims.Count == 0)
        {
            _logger.LogDebug("Нет свободных номеров после фильтрации");
            return;
        }

        // All platforms receive this one list. RentAvailable is always false here.
        var numbers = availableSims.Select(s => new NumberInfo
        {
            Phone = s.Phone!,
            Country = s.Country,
            Operator = s.Operator,
            ComPort = s.ComPort,
            Iccid = s.Iccid,
            Imei = s.Imei,
            RentAvailable = false // аренда отключена, только ownership
        }).ToList();

        // This becomes true when at least one platform accepts the list. It gates the state update
        // below.
        var published = false;
        // Disconnected platforms are left to the reconnect step and are not offered numbers here.
        foreach (var platform in _platforms.Where(p => p.IsConnected))
        {
            var cb = _circuitBreakers[platform.PlatformName];

            // Skip если circuit breaker OPEN
            if (!cb.AllowRequest())
            {
                _logger.LogDebug("Circuit breaker OPEN для {Platform}, пропуск", platform.PlatformName);
                continue;
            }

            try
            {
                await platform.PublishNumbersAsync(numbers, ct);
                cb.RecordSuccess();
                published = true;
                _logger.LogDebug("Опубликовано {Count} номеров на {Platform}", numbers.Count, platform.PlatformName);
            }
            catch (Exception ex)
            {
                cb.RecordFailure();
                _logger.LogError(ex, "Ошибка публикации на {Platform} (failures={Count})",
                    platform.PlatformName, cb.FailureCount);
            }
        }

        // If every platform failed or was skipped, the SIM states stay untouched, so Ready rows
        // are offered again on the next loop.
        if (!published)
            return;

        // Обновляем состояния: Ready → Published — только опубликованные и в БД всё ещё Ready (заказ мог залочить SIM)
        var readyIds = availableSims.Select(s => s.Id).ToList();
        // ExecuteUpdateAsync runs as a single SQL UPDATE, bypassing change tracking. Re-checking
        // State == Ready in the query keeps a SIM that was locked during publishing from being
        // overwritten, and rows already Published are left as they are.
        await db.SimCards
            .Where(s => readyIds.Contains(s.Id) && s.State == NumberState.Ready)
            .ExecuteUpdateAsync(u => u
                .SetProperty(s => s.State, NumberState.Published)
                .SetProperty(s => s.UpdatedAt, DateTimeOffset.UtcNow), ct);
    }

    /// <summary>
    /// Переподключает отключённые платформы с exponential backoff.
    /// Задержки: 5с, 10с, 20с, 40с, 80с, ... максимум 300с.
    /// Сбрасывает счётчик при успешном подключении.
    /// </summary>
    private async Task ReconnectDisconnectedAsync(CancellationToken ct)
    {
        // Only platforms reporting IsConnected false are visited, and each one is attempted at
        // most once per call.
        foreach (var platform in _platforms.Where(p => !p.IsConnected))
        {
            var name = platform.PlatformName;
            var cb = _circuitBreakers[name];

            // Проверяем backoff — пропускаем если рано
            if (_lastReconnectAt.TryGetValue(name, out var lastTime))
            {
                var attempts = _reconnectAttempts.GetValueOrDefault(name, 0);
                // The delay is 5 × 2^attempts seconds, capped at 300. For example, 0 attempts
                // gives 5 s, 2 gives 20 s, and 6 would give 320 s, which is capped to 300.
                var backoffSeconds = Math.Min(Math.Pow(2, attempts) * 5, MaxBackoffSeconds);
                var elapsed = DateTimeOffset.UtcNow - lastTime;

                if (elapsed < TimeSpan.FromSeconds(backoffSeconds))
                    continue; // ещё не время переподключаться
            }

            try
            {
                var attempt = _reconnectAttempts.GetValueOrDefault(name, 0) + 1;
                _logger.LogInformation("Reconnect: {Platform} (попытка {N})...", name, attempt);

                // The timestamp is set before ConnectAsync, so an attempt that throws still counts
                // toward the backoff wait.
                _lastReconnectAt[name] = DateTimeOffset.UtcNow;
                await platform.ConnectAsync(ct);

                if (platform.IsConnected)
                {
                    _logger.LogInformation("Reconnect: {Platform} OK", name);
                    // On success, both the breaker and the attempt counter are cleared, so a later
                    // drop starts again from 5 seconds.
                    cb.Reset();
                    _reconnectAttempts[name] = 0; // сброс backoff
                }
                else
                {
                    // A return without connecting is counted the same as an exception, except that
                    // nothing is logged.
                    _reconnectAttempts[name] = attempt;
                    cb.RecordFailure();
                }
            }
            catch (Exception ex)
            {
                var attempt = _reconnectAttempts.GetValueOrDefault(name, 0) + 1;
                _reconnectAttempts[name] = attempt;
                cb.RecordFailure();

                // This matches the wait the next call will compute, since _reconnectAttempts now
                // holds this attempt number. For example, attempt 3 logs 40 s.
                var nextDelay = Math.Min(Math.Pow(2, attempt) * 5, MaxBackoffSeconds);
                _logger.LogWarning(ex, "Reconnect: {Platform} FAIL (след. через {Sec:F0}с)", name, nextDelay);
            }
        }
    }

    /// <summary>
    /// Any database error yields false, so the loop falls back to the 30-second interval.
    /// </summary>
    private async Task<bool> HasActiveOrdersAsync(CancellationToken ct)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            return await db.SimCards.AnyAsync(s => s.State == NumberState.Locked || s.State == NumberState.Received, ct);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Опрашивает earnings если прошло достаточно времени (5 мин).</summary>
    private async Task PollSaEarningsIfDueAsync(CancellationToken ct)
    {
        // The timestamp is updated before the call, so a failed or empty poll also waits the full
        // 5 minutes.
        if (DateTimeOffset.UtcNow - _lastSaEarningsPoll < SaEarningsInterval)
            return;
        _lastSaEarningsPoll = DateTimeOffset.UtcNow;

        // SA earnings (разовый запрос, облако агрегирует по устройствам)
        var sa = _platforms.OfType<SimAggregatorConnector>().FirstOrDefault();
        // Without a SimAggregatorConnector registered, there is nothing to poll.
        if (sa == null)
            return;

        // A null result and an empty dictionary are handled separately. Only a non-empty result is
        // written.
        var saData = await sa.GetCloudEarningsAsync(ct);
        if (saData == null)
        {
            _logger.LogWarning("[Earnings] SA cloud недоступен или DeviceToken не задан — пропуск");
        }
        else if (saData.Count > 0)
        {
            await UpsertEarningsAsync(saData, "simaggregator");
        }
        else
        {
            _logger.LogDebug("[Earnings] SA cloud: нет SIM с earnings > 0");
        }
    }

    /// <summary>Auto-update кумулятивных earnings платформы по номерам.</summary>
    private async Task UpsertEarningsAsync(Dictionary<string, decimal> earnings, string platform)
    {
        // Exceptions are swallowed and logged, because the push handlers call this without
        // awaiting it.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // All known phones are loaded once, so earnings for phones not in SimCards are skipped
            // without a query each.
            var currentPhones = await db.SimCards
                .Where(s => s.Phone != null)
                .Select(s => s.Phone!)
                .ToListAsync();
            var currentPhoneSet = currentPhones.ToHashSet();

            foreach (var (phone, amount) in earnings)
            {
                if (!currentPhoneSet.Contains(phone))
                    continue;

                // There is one cumulative row per phone and platform. The amount is overwritten,
                // not added, because the source value is already a running total.
                var existing = await db.Earnings
                    .FirstOrDefaultAsync(e => e.Phone == phone && e.Platform == platform && e.Service == "cumulative");

                if (existing != null)
                {
                    existing.Amount = amount;
                    existing.UpdatedAt = DateTimeOffset.UtcNow;
                }
                else
                {
                    // SimCardId is filled from the matching SIM. It stays null if the lookup finds
                    // nothing.
                    var sim = await db.SimCards.FirstOrDefaultAsync(s => s.Phone == phone);
                    db.Earnings.Add(new Earning
                    {
                        SimCardId = sim?.Id,
                        Phone = phone,
                        Platform = platform,
                        Service = "cumulative",
                        Amount = amount,
                        CreatedAt = DateTimeOffset.UtcNow
                    });
                }
            }

            // A single SaveChangesAsync commits every update and insert together. The logged count
            // and sum cover all entries passed in, including skipped phones.
            await db.SaveChangesAsync();
            _logger.LogInformation("[Earnings] Auto-update: {Count} SIMs, total=${Sum:F4}", earnings.Count, earnings.Values.Sum());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Earnings] Ошибка auto-update");
        }
    }

    /// <summary>
    /// Обработчик OnlineSIM earning: пишет sum= (конкретная SMS) и total (cumulative).
    /// </summary>
    private async Task HandleOnlineSimEarningAsync(string phone, string service, decimal sumUsd, decimal incomeUsd)
    {
        try
        {
            // Numbers without a leading plus get one, for example "12345" becomes "+12345", so
            // they match the stored Phone format.
            if (!phone.StartsWith('+'))
                phone = "+" + phone;

            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var sim = await db.SimCards.FirstOrDefaultAsync(s => s.Phone == phone);
            var simCardId = sim?.Id;

            // Cumulative (income из WS = кумулятивный баланс с сессии)
            var existing = await db.Earnings
                .FirstOrDefaultAsync(e => e.Phone == phone && e.Platform == "onlinesim" && e.Service == "cumulative");
            // The cumulative row takes incomeUsd as its new value, while every event also adds a
            // separate per-service row holding sumUsd.
            if (existing != null)
            {
                existing.Amount = incomeUsd;
                existing.UpdatedAt = DateTimeOffset.UtcNow;
            }
            else
            {
                db.Earnings.Add(new Earning
                {
                    SimCardId = simCardId,
                    Phone = phone,
                    Platform = "onlinesim",
                    Service = "cumulative",
                    Amount = incomeUsd,
                    CreatedAt = DateTimeOffset.UtcNow
                });
            }

            // Per-message: записываем sum=
            db.Earnings.Add(new Earning
            {
                SimCardId = simCardId,
                Phone = phone,
                Platform = "onlinesim",
                Service = service,
                Amount = sumUsd,
                CreatedAt = DateTimeOffset.UtcNow
            });

            // Both rows are saved together in one SaveChangesAsync call.
            await db.SaveChangesAsync();
            _logger.LogInformation("[Earnings] OnlineSIM: {Phone} {Service} sum=${Sum:F4} total=${Income:F4}",
                phone, service, sumUsd, incomeUsd);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[Earnings] Ошибка OnlineSIM earning для {Phone}", phone);
        }
    }

    /// <summary>
    /// Гидратация in-memory локов из БД после перезапуска сервера.
    /// InMemoryNumberLockService теряется при рестарте, DB хранит LockedBy/LockedAt.
    /// </summary>
    private async Task HydrateLocksFromDbAsync(CancellationToken ct)
    {
        // Errors are logged and swallowed, so startup continues even when hydration fails.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var lockedSims = await db.SimCards
                .Where(s => s.State == NumberState.Locked && s.LockedBy != null && s.LockedAt != null)
                .ToListAsync(ct);

            var hydrated = 0;
            foreach (var sim in lockedSims)
            {
                // The lock keeps only the remaining part of NumberAllocator.LockTtl. For example,
                // with a 20-minute TTL and a lock taken 15 minutes ago, it is restored for 5
                // minutes.
                var elapsed = DateTimeOffset.UtcNow - sim.LockedAt!.Value;
                var remaining = NumberAllocator.LockTtl - elapsed;
                // Expired locks are skipped in memory only; their database rows are not changed
                // here.
                if (remaining <= TimeSpan.Zero)
                    continue; // уже истёк

                // Only locks that TryLockAsync accepts are counted as hydrated.
                var ok = await _lockService.TryLockAsync(sim.Phone!, sim.LockedBy!, remaining);
                if (ok) hydrated++;
            }

            if (hydrated > 0)
                _logger.LogInformation("Hydrated {Count} локов из БД", hydrated);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка гидратации локов из БД");
        }
    }

    /// <summary>Сохраняет лок SIM-карты в БД (LockedBy, LockedAt, State=Locked).</summary>
    private async Task LockSimInDbAsync(string phone, string platform)
    {
        // This runs inside the platform request handler, so a failure here is only logged and does
        // not change the result already returned by the allocator.
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var sim = await db.SimCards.FirstOrDefaultAsync(s => s.Phone == phone);
            // An unknown phone writes nothing.
            if (sim != null)
            {
                sim.State = NumberState.Locked;
                sim.LockedBy = platform;
                sim.LockedAt = DateTimeOffset.UtcNow;
                sim.UpdatedAt = DateTimeOffset.UtcNow;
                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка сохранения лока {Phone}→{Platform} в БД", phone, platform);
        }
    }

    /// <summary>
    /// base.StopAsync cancels ExecuteAsync first. Then each platform withdraws its numbers and
    /// disconnects, and a failure on one platform does not stop the others.
    /// </summary>
    public override async Task StopAsync(CancellationToken ct)
    {
        await base.StopAsync(ct);
        foreach (var platform in _platforms)
        {
            try
            {
                // Numbers are withdrawn before disconnecting, while the connection is still open.
                await platform.WithdrawAllAsync(ct);
                await platform.DisconnectAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при отключении {Platform}", platform.PlatformName);
            }
        }
    }
}
