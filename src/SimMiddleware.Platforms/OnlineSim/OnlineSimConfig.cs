namespace SimMiddleware.Platforms.OnlineSim;

/// <summary>
/// Конфигурация OnlineSIM платформы.
/// Документация: https://simsale.net
/// </summary>
public class OnlineSimConfig
{
    /// <summary>API ключ (POST /api/auth/apiKeyAuth)</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>REST API base URL</summary>
    public string BaseUrl { get; set; } = "https://simsale.net";

    /// <summary>Socket.io server URL (без /numbers, только хост:порт)</summary>
    public string SocketUrl { get; set; } = "https://simsale.net:2053";

    /// <summary>Интервал периодической переопубликации всех номеров (секунды)</summary>
    public int PublishIntervalSeconds { get; set; } = 300;
}
