/*
 * Probes every serial port name the system reports, all at once. Each port gets a short-lived
 * Modem that is opened, sent AT up to three times, and disposed. The ports that answered are
 * collected, logged and returned. Cancellation stops further AT attempts on each port.
 */
using System.IO.Ports;
using Microsoft.Extensions.Logging;

namespace SimMiddleware.Core.Modems;

/// <summary>Поиск модемов: последовательные порты системы, которые отвечают OK на AT.</summary>
public class ComPortScanner
{
    private readonly ILogger<ComPortScanner> _logger;

    public ComPortScanner(ILogger<ComPortScanner> logger) { _logger = logger; }

    public async Task<List<string>> ScanForModemsAsync(CancellationToken ct)
    {
        var ports = SerialPort.GetPortNames();
        var answered = await Task.WhenAll(ports.Select(async port =>
        {
            await using var modem = new Modem(port, _logger);
            return await modem.OpenAsync(ct) ? port : null;
        }));

        var found = answered.OfType<string>().ToList();
        _logger.LogInformation("Сканирование: {Found} модемов из {Total} портов: {Ports}",
            found.Count, ports.Length, string.Join(", ", found));
        return found;
    }
}
