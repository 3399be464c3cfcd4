/*
 * Retries delivery of received SMS that have not yet been forwarded. Every 10 seconds it opens a
 * fresh DI scope for the database context and loads Received messages. It passes up to 50 of the
 * oldest eligible ones to SmsRouter and marks those that succeed as Sent. Messages still unsent
 * after 30 minutes are marked Failed, and one save at the end of each pass commits all changes.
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
/// Фоновый сервис для повторной отправки SMS, которые не были доставлены
/// (модем был занят или временно отключен). Обрабатывает очередь в БД.
/// </summary>
public class SmsOutboxService : BackgroundService
{
    private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(30);
    private const int MaxRetries = 10;

    /// <summary>
    /// A new scope is created per pass because the database context is resolved per scope, while
    /// this service lives as long as the app.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly SmsRouter _smsRouter;
    private readonly ILogger<SmsOutboxService> _logger;

    public SmsOutboxService(
        IServiceScopeFactory scopeFactory,
        SmsRouter smsRouter,
        ILogger<SmsOutboxService> logger)
    {
        _scopeFactory = scopeFactory;
        _smsRouter = smsRouter;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Ждём стартовой инициализации (создание таблиц и т.п.)
        await Task.Delay(TimeSpan.FromSeconds(30), ct);

        // An error in a pass is logged and the loop continues; cancellation during either delay
        // throws and ends the loop.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ProcessPendingSmsAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SmsOutbox: ошибка обработки");
            }

            await Task.Delay(CheckInterval, ct);
        }
    }

    private async Task ProcessPendingSmsAsync(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var cutoff = DateTimeOffset.UtcNow - MaxAge;
        // Only the status filter runs in the database; the remaining conditions are applied in
        // memory to the loaded list.
        var received = await db.SmsMessages
            .Where(s => s.Status == SmsStatus.Received)
            .ToListAsync(ct);

        // Eligible means no SentAt, received within the last 30 minutes and no Platform; oldest
        // first, at most 50 per pass, so 120 waiting messages take three passes.
        var pending = received
            .Where(s => s.SentAt == null && s.ReceivedAt > cutoff && s.Platform == null)
            .OrderBy(s => s.ReceivedAt)
            .Take(50) // не больше 50 за цикл
            .ToList();

        if (pending.Count == 0)
            return;

        _logger.LogDebug("SmsOutbox: {Count} SMS в очереди на повторную отправку", pending.Count);

        foreach (var sms in pending)
        {
            try
            {
                // A null sender is passed on as an empty string.
                await _smsRouter.RouteIncomingSmsAsync(sms.Phone, sms.Sender ?? "", sms.Message, sms.ReceivedAt);
                sms.Status = SmsStatus.Sent;
                sms.SentAt = DateTimeOffset.UtcNow;
            }
            catch (Exception ex)
            {
                // The message stays Received with SentAt null, so it is retried on the next pass
                // until it passes the cutoff.
                _logger.LogWarning(ex, "SmsOutbox: не удалось отправить SMS {Id} для {Phone}", sms.Id, sms.Phone);
                // Платформа занята — сообщение остаётся в Received, попробуем позже
            }
        }

        // Истекающие сообщения — помечаем Failed
        var expired = received
            .Where(s => s.SentAt == null && s.ReceivedAt <= cutoff)
            .ToList();
        // Uses the same cutoff regardless of Platform, e.g. a message received 31 minutes ago is
        // marked Failed; messages tried in this pass are newer than the cutoff and so never appear
        // here.
        foreach (var sms in expired)
        {
            sms.Status = SmsStatus.Failed;
            _logger.LogWarning("SmsOutbox: SMS {Id} для {Phone} истекло (>30 мин)", sms.Id, sms.Phone);
        }

        // A single save commits both the Sent and the Failed updates of this pass.
        await db.SaveChangesAsync(ct);
    }
}
