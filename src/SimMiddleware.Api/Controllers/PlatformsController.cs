/*
 * An ASP.NET Core controller under api/platforms that lets a dashboard list the injected platform
 * connectors, connect or disconnect one by name, and read or save its settings. Connectors are
 * found by exact PlatformName, while the config helpers know only three lowercase names
 * (onlinesim, herosms, simaggregator) and map each to a Platforms:<Section> configuration path.
 * SaveConfig writes appsettings.local.json and also updates the shared IConfiguration, so
 * HasPlatformConfig sees new values at once. A separate Connect call is then needed to apply them
 * to the connector.
 */
using Microsoft.AspNetCore.Mvc;
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class PlatformsController : ControllerBase
{
    /// <summary>
    /// All registered connectors, scanned in full on every request; nothing is cached between
    /// calls.
    /// </summary>
    private readonly IEnumerable<IPlatformConnector> _platforms;
    /// <summary>
    /// Read through "Platforms:&lt;Section&gt;:&lt;Key&gt;" paths and written through the same
    /// indexer by SaveConfig.
    /// </summary>
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

    public PlatformsController(IEnumerable<IPlatformConnector> platforms, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _platforms = platforms;
        _configuration = configuration;
    }

    /// <summary>
    /// Returns status of all registered platforms (connected, healthy, latency).
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<PlatformStatusDto>>> GetAll()
    {
        var result = new List<PlatformStatusDto>();
        // Connectors are awaited one after another, so the response time is roughly the sum of
        // every health check and balance call.
        foreach (var platform in _platforms)
        {
            PlatformHealth health;
            try
            {
                health = await platform.HealthCheckAsync();
            }
            catch
            {
                // A throwing health check becomes an unhealthy entry instead of failing the whole
                // list.
                health = new PlatformHealth { IsHealthy = false, Message = "Health check failed" };
            }

            // Stays 0 when the connector is disconnected or GetBalanceAsync throws, so a 0 balance
            // does not by itself mean an empty account.
            decimal balance = 0;
            if (platform.IsConnected)
            {
                try
                {
                    balance = await platform.GetBalanceAsync();
                }
                catch
                {
                    // Balance unavailable — keep 0
                }
            }

            // Latency is sent in milliseconds, or null when the health result has none; HasConfig
            // checks configuration using the connector's own name.
            result.Add(new PlatformStatusDto
            {
                Name = platform.PlatformName,
                IsConnected = platform.IsConnected,
                IsHealthy = health.IsHealthy,
                Latency = health.Latency?.TotalMilliseconds,
                Balance = balance,
                Message = health.Message,
                HasConfig = HasPlatformConfig(platform.PlatformName)
            });
        }

        return result;
    }

    /// <summary>
    /// Connect to a platform by name.
    /// </summary>
    [HttpPost("{name}/connect")]
    public async Task<ActionResult<ConnectResultDto>> Connect(string name)
    {
        // The match is exact and case-sensitive; if two connectors share a name, the first
        // registered one is used.
        var platform = _platforms.FirstOrDefault(p => p.PlatformName == name);
        if (platform == null)
            return NotFound();

        try
        {
            // Check if platform has required config before attempting
            if (!HasPlatformConfig(name))
            {
                // Missing config is reported as 200 with Success false, not as an error status, so
                // the client always reads Message.
                return Ok(new ConnectResultDto
                {
                    Success = false,
                    IsConnected = false,
                    Message = GetMissingConfigMessage(name)
                });
            }

            await platform.ConnectAsync();

            // ConnectAsync can return without throwing while leaving the connector disconnected,
            // so the state is checked again afterwards.
            if (!platform.IsConnected)
            {
                return Ok(new ConnectResultDto
                {
                    Success = false,
                    IsConnected = false,
                    Message = "Connection failed — check logs for details"
                });
            }

            return Ok(new ConnectResultDto
            {
                Success = true,
                IsConnected = true,
                Message = "Connected"
            });
        }
        catch (Exception ex)
        {
            // Any exception from the config check or ConnectAsync is passed back as a 200 response
            // carrying its message.
            return Ok(new ConnectResultDto
            {
                Success = false,
                IsConnected = false,
                Message = ex.Message
            });
        }
    }

    /// <summary>
    /// Disconnect a platform by name.
    /// </summary>
    [HttpPost("{name}/disconnect")]
    public async Task<ActionResult> Disconnect(string name)
    {
        var platform = _platforms.FirstOrDefault(p => p.PlatformName == name);
        if (platform == null)
            return NotFound();

        // Unlike Connect, there is no catch here, so an exception from DisconnectAsync propagates
        // to the framework.
        await platform.DisconnectAsync();
        return Ok();
    }

    /// <summary>
    /// Get platform configuration (masked secrets).
    /// </summary>
    [HttpGet("{name}/config")]
    public ActionResult<PlatformConfigDto> GetConfig(string name)
    {
        // Null only for unknown names; a known name returns a section even when it has no values.
        var section = GetPlatformSection(name);
        if (section == null)
            return NotFound();

        var fields = GetPlatformFields(name);
        // Every child key is returned; a key matching a password field, ignoring case, shows "***"
        // when set and "" when empty. For example, ApiKey "abc" becomes "***", and BaseUrl is
        // shown as stored.
        return Ok(new PlatformConfigDto
        {
            Name = name,
            Fields = fields,
            Settings = section.GetChildren().ToDictionary(
                c => c.Key,
                c => fields.Any(f => f.Type == "password" && f.Key.Equals(c.Key, StringComparison.OrdinalIgnoreCase)) ? (string.IsNullOrEmpty(c.Value) ? "" : "***") : (c.Value ?? "")
            )
        });
    }

    /// <summary>
    /// Save platform configuration to appsettings.local.json and apply in-memory.
    /// </summary>
    [HttpPost("{name}/config")]
    public ActionResult SaveConfig(string name, [FromBody] Dictionary<string, string> settings)
    {
        // Maps the lowercase route name to its configuration section name; any other name is 404.
        var platformName = name switch
        {
            "onlinesim" => "OnlineSim",
            "herosms" => "HeroSms",
            "simaggregator" => "SimAggregator",
            _ => null
        };

        if (platformName == null)
            return NotFound();

        // Read existing local config
        var localPath = Path.Combine(Directory.GetCurrentDirectory(), "appsettings.local.json");
        // The file is looked up in the process working directory; if it parses to a JSON null, the
        // check below starts a fresh object.
        var localJson = System.IO.File.Exists(localPath)
            ? System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(localPath))
            : new System.Text.Json.Nodes.JsonObject();

        if (localJson == null)
            localJson = new System.Text.Json.Nodes.JsonObject();

        // Ensure Platforms section exists
        if (localJson["Platforms"] == null)
            localJson["Platforms"] = new System.Text.Json.Nodes.JsonObject();
        // Missing levels are created, while other platforms' entries already in the file are kept.
        if (localJson["Platforms"]![platformName] == null)
            localJson["Platforms"]![platformName] = new System.Text.Json.Nodes.JsonObject();

        var platformSection = localJson["Platforms"]![platformName]!.AsObject();

        // Update values
        foreach (var kvp in settings)
        {
            // Empty values and the "***" mask echoed back from GetConfig are skipped, so an
            // unchanged secret field never overwrites the stored value and an empty field cannot
            // clear one.
            if (!string.IsNullOrEmpty(kvp.Value) && kvp.Value != "***")
            {
                // Convert numeric values
                if (int.TryParse(kvp.Value, out var intVal) && kvp.Key.Contains("Interval", StringComparison.OrdinalIgnoreCase))
                    platformSection[kvp.Key] = intVal;
                else
                    platformSection[kvp.Key] = kvp.Value;
            }
        }

        // Save to file
        System.IO.File.WriteAllText(localPath, localJson.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        // Apply in-memory for immediate use
        foreach (var kvp in settings)
        {
            // The same filter is applied, but values go into memory as strings; connectors that
            // are already connected keep their old settings until Connect is called.
            if (!string.IsNullOrEmpty(kvp.Value) && kvp.Value != "***")
                _configuration[$"Platforms:{platformName}:{kvp.Key}"] = kvp.Value;
        }

        return Ok(new { message = "Config saved. Click Connect to apply." });
    }

    private Microsoft.Extensions.Configuration.IConfigurationSection? GetPlatformSection(string name)
    {
        return name switch
        {
            "onlinesim" => _configuration.GetSection("Platforms:OnlineSim"),
            "herosms" => _configuration.GetSection("Platforms:HeroSms"),
            "simaggregator" => _configuration.GetSection("Platforms:SimAggregator"),
            _ => null
        };
    }

    /// <summary>
    /// Field metadata for the settings form; Type "password" drives masking in GetConfig. Required
    /// is not enforced here, and HasPlatformConfig uses its own key list.
    /// </summary>
    private static List<PlatformFieldInfo> GetPlatformFields(string name)
    {
        return name switch
        {
            "onlinesim" => [
                new() { Key = "ApiKey", Label = "API Key", Type = "password", Required = true },
                new() { Key = "BaseUrl", Label = "Base URL", Type = "text" },
                new() { Key = "SocketUrl", Label = "Socket.io URL", Type = "text" },
                new() { Key = "PublishIntervalSeconds", Label = "Publish Interval (sec)", Type = "text" }
            ],
            "herosms" => [
                new() { Key = "ApiKey", Label = "API Key", Type = "password", Required = true },
                new() { Key = "Login", Label = "Login (email)", Type = "text", Required = true },
                new() { Key = "Password", Label = "Password", Type = "password", Required = true },
                new() { Key = "BaseUrl", Label = "Server URL", Type = "text" },
                new() { Key = "Mode", Label = "Mode", Type = "text" }
            ],
            "simaggregator" => [
                new() { Key = "SupplierToken", Label = "Supplier Token", Type = "password", Required = true },
                new() { Key = "JwtToken", Label = "JWT Token", Type = "password", Required = true },
                new() { Key = "DeviceToken", Label = "Device Token", Type = "text", Required = true },
                new() { Key = "DeviceName", Label = "Device Name", Type = "text", Required = true },
                new() { Key = "BaseUrl", Label = "Local Server URL", Type = "text" },
                new() { Key = "CloudUrl", Label = "Cloud URL", Type = "text" }
            ],
            _ => new List<PlatformFieldInfo>()
        };
    }

    /// <summary>
    /// The minimum keys needed to try a connection. For example, herosms needs ApiKey and Login,
    /// but not the Password field marked Required.
    /// </summary>
    private bool HasPlatformConfig(string name)
    {
        return name switch
        {
            "onlinesim" => !string.IsNullOrEmpty(_configuration["Platforms:OnlineSim:ApiKey"]),
            "herosms" => !string.IsNullOrEmpty(_configuration["Platforms:HeroSms:ApiKey"])
                         && !string.IsNullOrEmpty(_configuration["Platforms:HeroSms:Login"]),
            "simaggregator" => !string.IsNullOrEmpty(_configuration["Platforms:SimAggregator:JwtToken"])
                               && !string.IsNullOrEmpty(_configuration["Platforms:SimAggregator:DeviceToken"]),
            _ => false
        };
    }

    /// <summary>
    /// Get human-readable message about what config is missing for a platform.
    /// </summary>
    private string GetMissingConfigMessage(string name)
    {
        // Used only when HasPlatformConfig fails, so each message should match the keys that
        // method checks.
        return name switch
        {
            "onlinesim" => "ApiKey not configured. Set Platforms:OnlineSim:ApiKey in appsettings.json or .env",
            "herosms" => "ApiKey/Login/Password not configured. Set Platforms:HeroSms section in appsettings.json or .env",
            "simaggregator" => "JwtToken/DeviceToken not configured. Set Platforms:SimAggregator section in Settings",
            _ => "Platform not configured"
        };
    }
}

/// <summary>
/// DTO for platform status in dashboard.
/// </summary>
public class PlatformStatusDto
{
    public string Name { get; init; } = string.Empty;
    public bool IsConnected { get; init; }
    public bool IsHealthy { get; init; }
    /// <summary>
    /// Milliseconds, null when the health check reported no latency.
    /// </summary>
    public double? Latency { get; init; }
    /// <summary>
    /// 0 when the platform is disconnected or the balance call failed.
    /// </summary>
    public decimal Balance { get; init; }
    public string? Message { get; init; }
    /// <summary>
    /// Whether the required keys for this platform name are present in configuration.
    /// </summary>
    public bool HasConfig { get; init; }
}

/// <summary>
/// DTO for connect result with proper error message for the user.
/// </summary>
public class ConnectResultDto
{
    public bool Success { get; init; }
    public bool IsConnected { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// Returned by GetConfig: field metadata plus current values, with secrets masked.
/// </summary>
public class PlatformConfigDto
{
    public string Name { get; init; } = string.Empty;
    public Dictionary<string, string> Settings { get; init; } = [];
    public List<PlatformFieldInfo> Fields { get; init; } = [];
}

public class PlatformFieldInfo
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// "password" fields are masked in GetConfig; any other value is shown as stored.
    /// </summary>
    public string Type { get; init; } = "text";
    public bool Required { get; init; } = false;
}
