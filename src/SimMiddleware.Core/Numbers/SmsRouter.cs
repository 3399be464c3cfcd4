using Microsoft.Extensions.Logging;
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Core.Numbers;

/// <summary>
/// Маршрутизация входящих SMS: платформе, держащей лок номера, иначе — всем подключённым.
/// </summary>
public class SmsRouter
{
    private readonly IEnumerable<IPlatformConnector> _platforms;
    private readonly INumberLockService _lockService;
    private readonly ILogger<SmsRouter> _logger;

    /// <summary>(phone, sender, text, платформы через запятую) после успешной доставки.</summary>
    public event Action<string, string, string, string>? OnSmsRouted;

    public SmsRouter(IEnumerable<IPlatformConnector> platforms, INumberLockService lockService, ILogger<SmsRouter> logger)
    {
        _platforms = platforms;
        _lockService = lockService;
        _logger = logger;
    }

    /// <summary>Бросает исключение, если ни одна платформа не приняла SMS (SmsOutboxService повторит позже).</summary>
    public async Task RouteIncomingSmsAsync(string phone, string sender, string text, DateTimeOffset receivedAt)
    {
        var owner = await _lockService.GetLockOwnerAsync(phone);
        // The filter is lazy, so IsConnected is read while iterating. When a lock exists, only its
        // owner is tried; if that owner is disconnected the call throws and no other platform gets
        // the SMS.
        var targets = _platforms.Where(p => p.IsConnected && (owner == null || p.PlatformName == owner));

        var delivered = new List<string>();
        foreach (var platform in targets)
        {
            // One platform's failure is logged and does not stop delivery to the rest.
            try
            {
                await platform.SendSmsAsync(phone, sender, text, receivedAt);
                delivered.Add(platform.PlatformName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "SMS для {Phone} не доставлено на {Platform}", phone, platform.PlatformName);
            }
        }

        // A single acceptance counts as success. The throw is what makes the caller retry.
        if (delivered.Count == 0)
            throw new InvalidOperationException($"SMS для {phone} не принято ни одной платформой (лок: {owner ?? "нет"})");

        var names = string.Join(",", delivered);
        _logger.LogInformation("SMS {Phone} от {Sender} → {Platforms}", phone, sender, names);
        // Handlers run synchronously here. An exception from one reaches the caller even though
        // delivery already happened.
        OnSmsRouted?.Invoke(phone, sender, text, names);
    }
}
