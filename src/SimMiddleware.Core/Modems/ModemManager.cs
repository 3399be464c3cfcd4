/*
 * Holds the open Modem objects keyed by COM port, ignoring case. InitializePortsAsync creates and
 * initializes one Modem per port at the same time. A modem that answers is kept, and its
 * SmsIndicated events are raised again as OnSmsNotification with the port attached. A modem that
 * fails, or whose port key is already held, is disposed.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace SimMiddleware.Core.Modems;

/// <summary>Модемы на COM-портах: параллельная инициализация, доступ по порту, уведомления о новых SMS.</summary>
public sealed class ModemManager : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, Modem> _modems = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<ModemManager> _logger;

    public ModemManager(ILogger<ModemManager> logger) { _logger = logger; }

    /// <summary>Новое SMS на модеме: (COM-порт, ячейка).</summary>
    public event Action<string, SmsIndication>? OnSmsNotification;

    /// <summary>Открыть порты параллельно; вернуть идентификацию модемов, которые ответили.</summary>
    public async Task<List<ModemInfo>> InitializePortsAsync(IEnumerable<string> ports, CancellationToken ct)
    {
        var infos = await Task.WhenAll(ports.Select(async port =>
        {
            var modem = new Modem(port, _logger);
            modem.SmsIndicated += indication => OnSmsNotification?.Invoke(port, indication);
            var info = await modem.InitializeAsync(ct);
            // TryAdd fails for a repeated port name, for example "COM3" and "com3" in one list,
            // and that modem is disposed.
            if (info != null && _modems.TryAdd(port, modem)) return info;

            _logger.LogWarning("[{Port}] Модем не отвечает", port);
            await modem.DisposeAsync();
            return null;
        }));
        return infos.OfType<ModemInfo>().ToList();
    }

    public Modem? GetModem(string comPort) => _modems.GetValueOrDefault(comPort);

    public List<Modem> GetModemsWithoutPhone() => _modems.Values.Where(m => m.Info?.Phone == null).ToList();

    /// <summary>Закрыть все порты; повторный вызов ничего не делает.</summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var port in _modems.Keys)
        {
            if (_modems.TryRemove(port, out var modem)) await modem.DisposeAsync();
        }
    }
}
