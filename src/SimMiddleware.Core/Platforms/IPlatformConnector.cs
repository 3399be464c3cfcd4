namespace SimMiddleware.Core.Platforms;

/// <summary>
/// Коннектор SMS-активационной платформы: публикация номеров, заказы, пересылка SMS.
/// </summary>
public interface IPlatformConnector
{
    /// <summary>
    /// This is the lock owner and is compared with it when routing SMS, so it must be unique and
    /// stable.
    /// </summary>
    string PlatformName { get; }
    /// <summary>
    /// SMS routing only tries platforms where this is true.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>Платформа просит номер (заказ); ответ — решение аллокатора.</summary>
    event Func<NumberRequest, Task<NumberResponse>>? OnNumberRequested;

    Task ConnectAsync(CancellationToken ct = default);
    Task DisconnectAsync();
    Task PublishNumbersAsync(IEnumerable<NumberInfo> numbers, CancellationToken ct = default);
    Task WithdrawNumberAsync(string phone, CancellationToken ct = default);
    Task WithdrawAllAsync(CancellationToken ct = default);
    Task SendSmsAsync(string phone, string sender, string message, DateTimeOffset receivedAt, CancellationToken ct = default);
    Task<decimal> GetBalanceAsync(CancellationToken ct = default);
    Task<PlatformHealth> HealthCheckAsync(CancellationToken ct = default);
}
