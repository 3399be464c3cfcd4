/*
 * In-memory IPlatformConnector for tests that records published phone numbers and SMS as strings
 * and reports health from IsConnected. RequestAsync passes a number request into whatever handler
 * the app subscribed to OnNumberRequested, so tests can act as the platform ordering a number.
 */
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Tests;

/// <summary>Платформа для тестов: запоминает опубликованные номера и SMS.</summary>
public class FakeConnector : IPlatformConnector
{
    public FakeConnector(string name, bool connected = true, bool failSms = false)
    {
        PlatformName = name;
        IsConnected = connected;
        _failSms = failSms;
    }

    private readonly bool _failSms;
    public string PlatformName { get; }
    public bool IsConnected { get; set; }
    public List<string> Sms { get; } = new();
    public List<string> Published { get; } = new();

    public event Func<NumberRequest, Task<NumberResponse>>? OnNumberRequested;

    /// <summary>
    /// Requires a subscriber. The request carries this connector's name as Platform, and the
    /// returned task is the handler's answer.
    /// </summary>
    public Task<NumberResponse> RequestAsync(string phone, string service) =>
        OnNumberRequested!(new NumberRequest { Platform = PlatformName, Phone = phone, Service = service });

    public Task ConnectAsync(CancellationToken ct = default) => Task.CompletedTask;
    public Task DisconnectAsync() => Task.CompletedTask;

    public Task PublishNumbersAsync(IEnumerable<NumberInfo> numbers, CancellationToken ct = default)
    {
        // Publishing is called from a background service while tests read the list, hence the
        // lock.
        lock (Published) Published.AddRange(numbers.Select(n => n.Phone));
        return Task.CompletedTask;
    }

    public Task WithdrawNumberAsync(string phone, CancellationToken ct = default) => Task.CompletedTask;
    public Task WithdrawAllAsync(CancellationToken ct = default) => Task.CompletedTask;

    public Task SendSmsAsync(string phone, string sender, string message, DateTimeOffset receivedAt, CancellationToken ct = default)
    {
        // With failSms set, the send throws before anything is recorded, as a platform outage
        // would.
        if (_failSms) throw new HttpRequestException("platform down");
        Sms.Add($"{phone}:{message}");
        return Task.CompletedTask;
    }

    public Task<decimal> GetBalanceAsync(CancellationToken ct = default) => Task.FromResult(0m);
    public Task<PlatformHealth> HealthCheckAsync(CancellationToken ct = default) => Task.FromResult(new PlatformHealth { IsHealthy = IsConnected });
}
