namespace SimMiddleware.Core.Platforms;

/// <summary>Номер для публикации на платформе.</summary>
public class NumberInfo
{
    public string Phone { get; set; } = string.Empty;
    public string? Country { get; set; }
    public string? Operator { get; set; }
    public string? ComPort { get; set; }
    public string? Iccid { get; set; }
    public string? Imei { get; set; }
    public bool? RentAvailable { get; set; }
}

/// <summary>Запрос платформы на номер (заказ).</summary>
public class NumberRequest
{
    /// <summary>
    /// This must equal the connector's PlatformName, because it becomes the lock owner.
    /// </summary>
    public string Platform { get; set; } = string.Empty;
    /// <summary>
    /// The allocator rewrites this in place to start with "+".
    /// </summary>
    public string Phone { get; set; } = string.Empty;
    public string? Service { get; set; }
    public string? OrderId { get; set; }
}

/// <summary>Ответ на запрос номера.</summary>
public class NumberResponse
{
    public bool Accepted { get; set; }
    /// <summary>
    /// The connector sends this back to the platform as the rejection reason.
    /// </summary>
    public string? RejectReason { get; set; }
}

/// <summary>Состояние платформы.</summary>
public class PlatformHealth
{
    public bool IsHealthy { get; set; }
    public TimeSpan? Latency { get; set; }
    public string? Message { get; set; }
}
