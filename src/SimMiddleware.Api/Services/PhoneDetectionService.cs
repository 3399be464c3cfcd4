/*
 * Finds phone numbers for modems that report none, then writes them to the database and the status
 * cache. After a two-minute start delay, each cycle asks ModemManager for modems without a phone
 * and skips those with no IMSI. For each remaining modem in turn, it runs a fallback chain: SIM
 * phonebook, primary USSD, alternative USSD, and finally a paid SMS request, used only once the
 * modem's USSD failure count reaches three. The first number found is stored on the modem info,
 * its SimCard row is marked Ready, and the cache is refreshed. Cycles repeat every 90 seconds.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Modems;
using SimMiddleware.Infrastructure.Persistence;
using SimMiddleware.Infrastructure.Redis;

namespace SimMiddleware.Api.Services;

/// <summary>
/// Background-сервис детекции номеров телефонов для модемов без номера.
/// Пайплайн: phonebook → основной USSD → альтернативный USSD → SMS request.
/// </summary>
public class PhoneDetectionService : BackgroundService
{
    private static readonly TimeSpan StartDelay = TimeSpan.FromMinutes(2);    // ← задержка после старта сервиса
    /// <summary>
    /// This wait is used both when no modem lacks a number and after a full pass, so each cycle
    /// waits exactly once. Modems are handled one after another, so a slow modem delays the rest.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(90);
    private const int MaxUssdAttempts = 5;
    private const int UssdDelayBetweenMs = 8000;   // ← Задержка между попытками USSD (мс)
    /// <summary>
    /// Example: a count of 2 skips the SMS step; a count of 3 or more allows it.
    /// </summary>
    private const int UssdFailsBeforeSms = 3;      // ← SMS-запросы активируются после N провалов USSD

    private readonly ModemManager _modemManager;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ModemStatusCache _statusCache;
    private readonly ILogger<PhoneDetectionService> _logger;

    public PhoneDetectionService(
        ModemManager modemManager,
        IServiceScopeFactory scopeFactory,
        ModemStatusCache statusCache,
        ILogger<PhoneDetectionService> logger)
    {
        _modemManager = modemManager;
        _scopeFactory = scopeFactory;
        _statusCache = statusCache;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await Task.Delay(StartDelay, ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var modemsWithoutPhone = _modemManager.GetModemsWithoutPhone();

                if (modemsWithoutPhone.Count == 0)
                {
                    _logger.LogDebug("PhoneDetection: все модемы имеют номера");
                    await Task.Delay(RetryInterval, ct);
                    // Continue skips the delay at the end of the loop, so this cycle does not wait
                    // twice.
                    continue;
                }

                _logger.LogInformation(
                    "PhoneDetection: {Count} модемов без номера",
                    modemsWithoutPhone.Count);

                foreach (var modem in modemsWithoutPhone)
                {
                    if (ct.IsCancellationRequested) break;
                    // RunFullPipelineAsync relies on this check for its null-forgiving reads of
                    // Info and Imsi.
                    if (modem.Info?.Imsi == null) continue;

                    // A per-modem try keeps one failing modem from stopping the others in the same
                    // pass.
                    try
                    {
                        string? phone = await RunFullPipelineAsync(modem);

                        if (phone != null)
                        {
                            // The phone is set on the in-memory info first, because both the
                            // database update and the cache update read it from there.
                            modem.Info.Phone = phone;
                            await UpdateSimCardPhoneAsync(modem.Info);
                            await _statusCache.UpdateStatusAsync(modem.Info);

                            _logger.LogInformation(
                                "[{Port}] PhoneDetection: номер получен → {Phone}",
                                modem.ComPort, phone);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "[{Port}] PhoneDetection: ошибка",
                            modem.ComPort);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PhoneDetection: общая ошибка");
            }

            // This delay is outside the try, so cancellation here ends the service.
            await Task.Delay(RetryInterval, ct);
        }
    }

    /// <summary>
    /// Полный конвейер детекции номера:
    /// 1. Phonebook (бесплатно, офлайн)
    /// 2. Основной USSD-код оператора
    /// 3. Альтернативный USSD-код
    /// 4. SMS-запрос (крайний случай, тратит деньги)
    /// </summary>
    private async Task<string?> RunFullPipelineAsync(Modem modem)
    {
        // Both values are safe to read here only because ExecuteAsync already skipped modems with
        // a null Info or Imsi.
        string imsi = modem.Info!.Imsi!;
        string op = modem.Info.Operator;

        // ★ Уровень 2: Phonebook (бесплатно)
        var simPhone = await modem.ReadPhoneFromSimMemoryAsync();
        // Each step returns on the first non-null result, so later and costlier steps run only
        // when earlier ones find nothing.
        if (simPhone != null)
        {
            _logger.LogDebug("[{Port}] Pipeline L2: phonebook → {Phone}",
                modem.ComPort, simPhone);
            return simPhone;
        }

        // ★ Уровень 3: Основной USSD (5 попыток, 8с между)
        var primaryPhone = await modem.RequestPhoneViaUssdAsync(
            imsi, op, MaxUssdAttempts, UssdDelayBetweenMs);
        if (primaryPhone != null)
        {
            _logger.LogDebug("[{Port}] Pipeline L3: USSD primary → {Phone}",
                modem.ComPort, primaryPhone);
            return primaryPhone;
        }

        // ★ Уровень 4: Альтернативный USSD-код
        var altPhone = await modem.RequestPhoneViaAlternativeUssdAsync(imsi, op);
        if (altPhone != null)
        {
            _logger.LogDebug("[{Port}] Pipeline L4: USSD alt → {Phone}",
                modem.ComPort, altPhone);
            return altPhone;
        }

        // ★ Уровень 5: SMS-запрос (крайний случай)
        // SMS-запросы тратят деньги (shortcode обычно платный).
        // Запускаем ТОЛЬКО если USSD уже давно не работает.
        if (modem.UssdFailCount >= UssdFailsBeforeSms)
        {
            // Reached only when UssdFailCount is 3 or more; below that, this cycle returns null.
            // The SMS request waits up to 60 seconds for a reply.
            var smsPhone = await modem.RequestPhoneViaSmsAsync(imsi, op, timeoutSeconds: 60);
            if (smsPhone != null)
            {
                _logger.LogDebug("[{Port}] Pipeline L5: SMS → {Phone}",
                    modem.ComPort, smsPhone);
                return smsPhone;
            }
        }

        _logger.LogDebug(
            "[{Port}] Pipeline: номер не получен (UssdFails={Fails})",
            modem.ComPort, modem.UssdFailCount);
        // Returning null leaves the modem unchanged, so it is tried again in the next cycle.
        return null;
    }

    /// <summary>Обновить номер в таблице SimCards.</summary>
    private async Task UpdateSimCardPhoneAsync(ModemInfo info)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // The row is matched by COM port, not IMSI. If no row matches, nothing is saved, though
        // the in-memory info and the cache still receive the phone.
        var sim = await db.SimCards.FirstOrDefaultAsync(s => s.ComPort == info.ComPort);

        if (sim != null)
        {
            sim.Phone = info.Phone;
            // The state is set to Ready whatever it was before, including Banned or InUse.
            sim.State = NumberState.Ready;
            sim.UpdatedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
        }
    }
}
