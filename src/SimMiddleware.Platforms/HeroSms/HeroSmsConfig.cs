namespace SimMiddleware.Platforms.HeroSms;

/// <summary>
/// Конфигурация HeroSMS (секция Platforms:HeroSms).
/// </summary>
public class HeroSmsConfig
{
    /// <summary>API ключ (передаётся в CMD_AUTH)</summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>Логин (email)</summary>
    public string Login { get; set; } = string.Empty;

    /// <summary>Пароль (на сервер уходит его MD5)</summary>
    public string Password { get; set; } = string.Empty;

    /// <summary>URL сервера (http/https → ws/wss)</summary>
    public string BaseUrl { get; set; } = "http://127.0.0.1:8095";

    /// <summary>Режим: «goip» — CMD_SET_SIM_ONLINE_GOIP, любой другой — CMD_SET_SIM_ONLINE</summary>
    public string Mode { get; set; } = "modem";
}
