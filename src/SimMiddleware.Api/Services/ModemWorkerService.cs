/*
 * Runs as a background hosted service that takes serial ports from configuration, or finds them by
 * scanning when none are configured, then initializes the modems on them through the modem
 * manager. It caches each modem's status, saves its SIM data, deletes database rows for SIM cards
 * whose ports are not in the current set, and notifies the dashboard. Incoming SMS notifications
 * go to HandleSmsNotificationAsync, which reads, decodes, stores, routes, pushes and then deletes
 * each message. The router's routed event tags the stored message with its platform. Each database
 * operation opens its own DI scope, so no DbContext is shared between the event handlers and the
 * startup flow.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SimMiddleware.Api.Hubs;
using SimMiddleware.Core.Modems;
using SimMiddleware.Core.Numbers;
using SimMiddleware.Infrastructure.Persistence;
using SimMiddleware.Infrastructure.Redis;

namespace SimMiddleware.Api.Services;

/// <summary>
/// Фоновый сервис управления модемами: инициализация, обработка SMS, обновление статусов.
/// </summary>
public class ModemWorkerService : BackgroundService
{
    private readonly ModemManager _modemManager;
    private readonly ComPortScanner _scanner;
    private readonly SmsRouter _smsRouter;
    /// <summary>
    /// AppDbContext is resolved from a new scope per operation, because a hosted service outlives
    /// any single scope.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ModemStatusCache _statusCache;
    private readonly IHubContext<DashboardHub> _hub;
    private readonly IConfiguration _config;
    private readonly ILogger<ModemWorkerService> _logger;

    public ModemWorkerService(
        ModemManager modemManager,
        ComPortScanner scanner,
        SmsRouter smsRouter,
        IServiceScopeFactory scopeFactory,
        ModemStatusCache statusCache,
        IHubContext<DashboardHub> hub,
        IConfiguration config,
        ILogger<ModemWorkerService> logger)
    {
        _modemManager = modemManager;
        _scanner = scanner;
        _smsRouter = smsRouter;
        _scopeFactory = scopeFactory;
        _statusCache = statusCache;
        _hub = hub;
        _config = config;
        _logger = logger;
    }

    /// <summary>
    /// Runs once at startup. It returns early when there are no ports; otherwise it ends by waiting
    /// until the cancellation token fires.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // 1. Определяем порты
        var ports = _config.GetSection("Modems:Ports").Get<string[]>();
        // A missing section and an empty array both lead here. AutoScan counts as enabled when the
        // key is absent.
        if (ports == null || ports.Length == 0)
        {
            var autoScan = _config.GetValue<bool>("Modems:AutoScan", true);
            if (!autoScan)
            {
                _logger.LogWarning("Modems:Ports пусты и AutoScan выключен — модемы не инициализируются");
                return;
            }

            _logger.LogInformation("Modems:Ports не указаны — запуск авто-сканирования COM-портов...");
            var scannedPorts = await _scanner.ScanForModemsAsync(ct);

            if (scannedPorts.Count == 0)
            {
                _logger.LogWarning("Авто-сканирование: модемы не найдены");
                return;
            }

            // Ports found by the scan replace the empty configured list for the rest of the
            // method, including the orphan cleanup.
            ports = scannedPorts.ToArray();
        }

        _logger.LogInformation("Запуск инициализации {Count} модемов...", ports.Length);

        // 2. Подписка на входящие SMS
        _modemManager.OnSmsNotification += async (comPort, indication) =>
        {
            // HandleSmsNotificationAsync catches and logs its own exceptions, so a failing message
            // does not escape the event.
            await HandleSmsNotificationAsync(comPort, indication);
        };

        // 4. После маршрутизации — запись платформы в SmsMessages
        _smsRouter.OnSmsRouted += (phone, sender, message, platforms) =>
        {
            // Only the phone and the platform are passed on; the router's sender and message
            // arguments play no part in finding the row.
            UpdateSmsPlatformAsync(phone, platforms);
        };

        // 3. Параллельная инициализация модемов
        var infos = await _modemManager.InitializePortsAsync(ports, ct);

        // 4. Обновляем статус в Redis и сохраняем SIM
        foreach (var info in infos)
        {
            // A modem whose number was read but whose state is Inactive is promoted, for example
            // Phone set and Inactive becomes Fresh, before it is cached.
            if (info.Phone != null && info.State == Core.Domain.NumberState.Inactive)
            {
                info.State = Core.Domain.NumberState.Fresh;
            }

            await _statusCache.UpdateStatusAsync(info);

            // A failed SIM save is logged for that port only, and the loop continues with the next
            // modem.
            try
            {
                await SaveSimCardAsync(info);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[{Port}] Ошибка сохранения SIM-карты", info.ComPort);
            }
        }

        // The count compares returned infos with requested ports. For example, 3 infos for 4 ports
        // logs "3/4".
        _logger.LogInformation(
            "Инициализация завершена: {Count}/{Total} модемов онлайн",
            infos.Count, ports.Length);

        // 5. Очистка SIM-карт, чьи порты не найдены в системе
        try
        {
            // The comparison ignores case, so a row stored as "com3" still matches the port
            // "COM3".
            var activePorts = ports.ToHashSet(StringComparer.OrdinalIgnoreCase);
            using var cleanupScope = _scopeFactory.CreateScope();
            var cleanupDb = cleanupScope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The set is built from every requested port, not from the modems that initialized. A
            // port that failed initialization therefore keeps its SIM row.
            var orphanSims = await cleanupDb.SimCards
                .Where(s => !activePorts.Contains(s.ComPort))
                .ToListAsync();

            if (orphanSims.Count > 0)
            {
                // SIMs with no phone add nothing here, so only rows keyed by a known phone are
                // removed from Earnings and ServiceCooldowns.
                var orphanPhones = orphanSims.Where(s => s.Phone != null).Select(s => s.Phone!).ToHashSet();
                var orphanEarnings = await cleanupDb.Earnings
                    .Where(e => orphanPhones.Contains(e.Phone))
                    .ToListAsync();
                cleanupDb.Earnings.RemoveRange(orphanEarnings);
                var orphanCooldowns = await cleanupDb.ServiceCooldowns
                    .Where(c => orphanPhones.Contains(c.Phone))
                    .ToListAsync();
                cleanupDb.ServiceCooldowns.RemoveRange(orphanCooldowns);

                cleanupDb.SimCards.RemoveRange(orphanSims);
                // Earnings, cooldowns and SIM rows are committed together in a single
                // SaveChangesAsync.
                await cleanupDb.SaveChangesAsync();
                _logger.LogInformation(
                    "Очистка: удалено {SimCount} устаревших SIM-карт, {EarningsCount} earnings (порты не найдены в системе)",
                    orphanSims.Count, orphanEarnings.Count);
            }
        }
        catch (Exception ex)
        {
            // A cleanup failure is only logged, so the dashboard still receives init_complete.
            _logger.LogWarning(ex, "Ошибка очистки orphan SIM-карт");
        }

        // 6. Уведомляем дашборд
        await _hub.SendModemUpdate(new
        {
            type = "init_complete",
            onlineCount = infos.Count
        });

        // 6. Ожидание отмены
        await Task.Delay(Timeout.Infinite, ct);
    }

    private async Task HandleSmsNotificationAsync(
        string comPort,
        SmsIndication indication)
    {
        try
        {
            var modem = _modemManager.GetModem(comPort);
            // A notification for a port the manager does not know is dropped.
            if (modem == null) return;

            var response = await modem.ReadSmsAsync(indication.Index);
            if (response == null) return;

            // The split covers every line-ending style, and empty lines are removed before the PDU
            // search.
            var lines = response.Split(["\r\n", "\r", "\n"], StringSplitOptions.RemoveEmptyEntries);

            // Picks the last line that is entirely hex and longer than 20 characters. Headers such
            // as "+CMGR: 0,,24" and a trailing "OK" fail the hex test.
            var pduLine = lines.LastOrDefault(l =>
                l.All(c => "0123456789ABCDEFabcdef".Contains(c))
                && l.Length > 20);

            if (pduLine == null)
            {
                _logger.LogWarning("[{Port}] Не удалось извлечь PDU из ответа CMGR", comPort);
                return;
            }

            var sms = Core.Parsers.PduCodec.DecodeSmsDeliver(pduLine);
            if (sms == null)
            {
                _logger.LogWarning("[{Port}] Не удалось декодировать PDU", comPort);
                return;
            }

            var phone = modem.Info?.Phone;
            // When the modem's number is unknown, the method returns before DeleteSmsAsync, so the
            // message stays in modem memory.
            if (phone == null)
            {
                _logger.LogWarning("[{Port}] Номер модема неизвестен — SMS от {Sender} не маршрутизировано", comPort, sms.Sender);
                return;
            }

            _logger.LogInformation("[{Port}] SMS получено: {Phone} от {Sender}: {Text}",
                comPort, phone, sms.Sender, sms.Text);

            // Сохраняем SMS в БД
            await SaveSmsAsync(phone, sms, comPort);

            // Маршрутизация → платформы (OnlineSIM/SimAggregator/HeroSMS)
            await _smsRouter.RouteIncomingSmsAsync(phone, sms.Sender, sms.Text, sms.Timestamp);

            // Уведомление дашборда
            await _hub.SendSmsReceived(new
            {
                comPort,
                phone,
                sender = sms.Sender,
                text = sms.Text
            });

            // Удаляем SMS из памяти модема
            await modem.DeleteSmsAsync(indication.Index);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[{Port}] Ошибка обработки SMS", comPort);
        }
    }

    /// <summary>
    /// Upserts one SimCard row. It looks for an existing row by COM port first, then by IMSI, then
    /// by ICCID.
    /// </summary>
    private async Task SaveSimCardAsync(ModemInfo info)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Поиск по COM-порту, затем по SIM-идентификаторам (в порядке приоритета)
        var existing = await db.SimCards.FirstOrDefaultAsync(s => s.ComPort == info.ComPort);
        // The ??= operator skips the IMSI and ICCID queries once an earlier lookup has found a
        // row.
        existing ??= info.Imsi != null
            ? await db.SimCards.FirstOrDefaultAsync(s => s.Imsi == info.Imsi)
            : null;
        existing ??= info.Iccid != null
            ? await db.SimCards.FirstOrDefaultAsync(s => s.Iccid == info.Iccid)
            : null;

        // A known phone forces Fresh whatever state the modem reported; otherwise the reported
        // state is kept.
        var state = info.Phone != null
            ? Core.Domain.NumberState.Fresh
            : info.State;

        if (existing != null)
        {
            // A SIM counts as changed only when both ICCIDs are known and differ. A missing ICCID
            // on either side means no change.
            var simChanged = info.Iccid != null
                && existing.Iccid != null
                && info.Iccid != existing.Iccid;

            existing.ComPort = info.ComPort;
            // Identifiers keep their stored values when the new read is null. Operator, country
            // and signal are overwritten even with null.
            existing.Imsi = info.Imsi ?? existing.Imsi;
            existing.Iccid = info.Iccid ?? existing.Iccid;
            existing.Imei = info.Imei ?? existing.Imei;
            // При смене SIM — всегда ставим номер из свежего чтения CNUM (может быть null).
            // Иначе от старой SIM-карты переезжает устаревший номер.
            existing.Phone = simChanged ? info.Phone : (info.Phone ?? existing.Phone);
            existing.Operator = info.Operator;
            existing.Country = info.Country;
            existing.SignalDbm = info.SignalDbm;
            existing.State = state;
            existing.UpdatedAt = DateTimeOffset.UtcNow;
        }
        else if (info.Imsi != null)
        {
            // Without a matching row, a new card is added only when the IMSI is known. Otherwise
            // SaveChangesAsync has nothing to write.
            db.SimCards.Add(new Core.Domain.SimCard
            {
                Imsi = info.Imsi,
                Iccid = info.Iccid,
                Imei = info.Imei,
                Phone = info.Phone,
                Operator = info.Operator,
                Country = info.Country,
                ComPort = info.ComPort,
                SignalDbm = info.SignalDbm,
                State = state
            });
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// The SIM is matched by COM port, and SimCardId falls back to 0 when no row has that port. The
    /// timestamp is stored in UTC.
    /// </summary>
    private async Task SaveSmsAsync(string phone, Core.Parsers.DecodedSms sms, string comPort)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var sim = await db.SimCards.FirstOrDefaultAsync(s => s.ComPort == comPort);

        db.SmsMessages.Add(new Core.Domain.SmsMessage
        {
            SimCardId = sim?.Id ?? 0,
            Phone = phone,
            Sender = sms.Sender,
            Message = sms.Text,
            Status = Core.Domain.SmsStatus.Received,
            ReceivedAt = sms.Timestamp.ToUniversalTime()
        });

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Adds an earning with Amount 0, linked to the SIM whose phone matches, or to id 0 when none
    /// matches. Errors are logged, not thrown.
    /// </summary>
    private async Task SaveEarningAsync(string phone, string platform)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            var sim = await db.SimCards.FirstOrDefaultAsync(s => s.Phone == phone);

            db.Earnings.Add(new Core.Domain.Earning
            {
                SimCardId = sim?.Id ?? 0,
                Phone = phone,
                Platform = platform,
                Amount = 0,
                CreatedAt = DateTimeOffset.UtcNow
            });

            await db.SaveChangesAsync();
            _logger.LogInformation("Earning записан: {Phone} → {Platform}", phone, platform);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка записи earning для {Phone}", phone);
        }
    }

    private async Task UpdateSmsPlatformAsync(string phone, string platform)
    {
        try
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Only the newest row for this phone with no platform is updated. If two messages for
            // the same number are waiting, the later one is tagged first.
            var sms = await db.SmsMessages
                .Where(s => s.Phone == phone && s.Platform == null)
                .OrderByDescending(s => s.ReceivedAt)
                .FirstOrDefaultAsync();

            if (sms != null)
            {
                sms.Platform = platform;
                // The row is marked Routed together with its platform, and a phone with no such
                // row leaves the table unchanged.
                sms.Status = Core.Domain.SmsStatus.Routed;
                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка обновления платформы SMS для {Phone}", phone);
        }
    }

    public override async Task StopAsync(CancellationToken ct)
    {
        _logger.LogInformation("Остановка ModemWorkerService...");
        // base.StopAsync cancels ExecuteAsync's token first, so the modem manager is disposed only
        // after the worker has stopped waiting.
        await base.StopAsync(ct);
        await _modemManager.DisposeAsync();
    }
}
