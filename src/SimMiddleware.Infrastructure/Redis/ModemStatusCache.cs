using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SimMiddleware.Core.Modems;
using StackExchange.Redis;

namespace SimMiddleware.Infrastructure.Redis;

/// <summary>
/// Статус модемов в Redis: ключ modem:status:{ComPort} с JSON идентификации.
/// Подключение ленивое (abortConnect=false), без Redis программа работает, ошибки — в предупреждения.
/// </summary>
public class ModemStatusCache
{
    /// <summary>
    /// Web defaults give camelCase names. Relaxed escaping keeps non-ASCII text readable, and enums
    /// are written as names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// One shared connect attempt, started on the first write.
    /// </summary>
    private readonly Lazy<Task<ConnectionMultiplexer>> _connection;
    private readonly ILogger<ModemStatusCache> _logger;

    public ModemStatusCache(IConfiguration config, ILogger<ModemStatusCache> logger)
    {
        _logger = logger;
        var options = ConfigurationOptions.Parse(config.GetConnectionString("Redis") ?? "127.0.0.1:6379");
        // With this off, ConnectAsync does not throw when Redis is down; the multiplexer keeps
        // reconnecting and writes are skipped while IsConnected is false.
        options.AbortOnConnectFail = false;
        _connection = new Lazy<Task<ConnectionMultiplexer>>(() => ConnectionMultiplexer.ConnectAsync(options));
    }

    public async Task UpdateStatusAsync(ModemInfo info)
    {
        try
        {
            var redis = await _connection.Value;
            if (!redis.IsConnected)
            {
                _logger.LogWarning("[{Port}] Redis недоступен — статус модема не записан", info.ComPort);
                return;
            }
            // The key has no expiry, so the last written status stays until overwritten.
            await redis.GetDatabase().StringSetAsync($"modem:status:{info.ComPort}", JsonSerializer.Serialize(info, JsonOptions));
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[{Port}] Статус модема не записан в Redis: {Error}", info.ComPort, ex.Message);
        }
    }
}
