namespace SimMiddleware.Platforms.SimAggregator;

/// <summary>
/// Конфигурация SimAggregator (секция Platforms:SimAggregator).
/// </summary>
public class SimAggregatorConfig
{
    /// <summary>Токен поставщика</summary>
    public string SupplierToken { get; set; } = string.Empty;

    /// <summary>JWT для облачного API (Bearer)</summary>
    public string JwtToken { get; set; } = string.Empty;

    /// <summary>Токен устройства в облаке (poolChannels, earnings)</summary>
    public string DeviceToken { get; set; } = string.Empty;

    /// <summary>Имя устройства в облаке (по умолчанию — имя машины)</summary>
    public string DeviceName { get; set; } = string.Empty;

    /// <summary>Локальный Desktop API; пусто — публикация только через облако</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>Облачный API</summary>
    public string CloudUrl { get; set; } = "http://127.0.0.1:8090";
}
