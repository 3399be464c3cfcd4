/*
 * Connects the middleware to a SIM aggregation service through two HTTP clients: the injected one
 * talks to a local desktop server at the configured BaseUrl, and one built here talks to the cloud
 * API with a bearer JWT. ConnectAsync must succeed first, because IsConnected is set only after
 * the cloud supplier-info check passes, and it gates cloud publishing, SMS forwarding, pings,
 * ICCID pushes and earnings queries. PublishNumbersAsync tries a local push first and otherwise
 * pushes each number to the cloud and maps SIMs to COM ports. It also fills a phone-to-country
 * cache that SendSmsAsync reads when storing messages.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Platforms.SimAggregator;

/// <summary>
/// Платформа SimAggregator: гибридный режим — локальный Desktop API (:8081) + облако.
/// Локальный сервер: SMS приём/отправка, бесплатно, без задержек.
/// Облако: номера, регистрация, автоответ, цены — через Cloud REST API.
/// </summary>
public class SimAggregatorConnector : IPlatformConnector
{
    private readonly HttpClient _http;       // Локальный Desktop API (http://127.0.0.1:8081)
    /// <summary>
    /// Built in the constructor rather than injected, so its base address, 30-second timeout and
    /// bearer header are fixed for the connector's lifetime.
    /// </summary>
    private readonly HttpClient _cloudHttp;  // Облако
    private readonly SimAggregatorConfig _config;
    private readonly ILogger<SimAggregatorConnector> _logger;

    public string PlatformName => "simaggregator";
    /// <summary>
    /// Becomes true only after the cloud supplier-info request succeeds; whether the local server
    /// answers has no effect on it.
    /// </summary>
    public bool IsConnected { get; private set; }

    public event Func<NumberRequest, Task<NumberResponse>?>? OnNumberRequested;

    // Кэш страны по номеру (phone → ISO code), заполняется при PublishNumbersAsync
    private readonly Dictionary<string, string> _phoneCountryCache = new();

    /// <summary>
    /// The Uri constructor throws if CloudUrl is not a valid absolute URI, so construction fails.
    /// Without a JwtToken no Authorization header is set, and ConnectAsync will then return early.
    /// </summary>
    public SimAggregatorConnector(
        HttpClient httpClient,
        IOptions<SimAggregatorConfig> config,
        ILogger<SimAggregatorConnector> logger)
    {
        _http = httpClient;
        _config = config.Value;
        _logger = logger;

        // Локальный API
        if (!string.IsNullOrEmpty(_config.BaseUrl))
            _http.BaseAddress = new Uri(_config.BaseUrl);

        // Облачный API (отдельный HttpClient с JWT авторизацией)
        _cloudHttp = new HttpClient
        {
            BaseAddress = new Uri(_config.CloudUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
        if (!string.IsNullOrEmpty(_config.JwtToken))
            _cloudHttp.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _config.JwtToken);
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // With no token IsConnected stays false, so every cloud-only method becomes a no-op.
        // GetBalanceAsync and GetSupplierInfoAsync then fall back to the local server.
        if (string.IsNullOrEmpty(_config.JwtToken))
        {
            _logger.LogWarning("[SimAggregator] JwtToken не задан — пропуск подключения");
            return;
        }

        // Проверяем облако — GET /api/suppliers/info
        try
        {
            // A cloud timeout or network failure lands in the catch below and leaves IsConnected
            // unchanged.
            var resp = await _cloudHttp.GetAsync("/api/suppliers/info", ct);
            if (resp.IsSuccessStatusCode)
            {
                var info = await resp.Content.ReadFromJsonAsync<SupplierInfoResponse>(ct);
                _logger.LogInformation("[SimAggregator] Облако: подключен, supplierId={Id}, balance={Balance:F2}",
                    info?.Supplier?.NumericId, info?.Supplier?.Balance);
            }
            else
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                _logger.LogWarning("[SimAggregator] Облако: ошибка {Status}: {Body}", resp.StatusCode, body);
                // Returns without touching IsConnected: it stays false on a first attempt, or
                // stays true if an earlier call had connected.
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SimAggregator] Облако: ошибка подключения");
            return;
        }

        // Проверяем локальный сервер (опционально)
        if (!string.IsNullOrEmpty(_config.BaseUrl))
        {
            try
            {
                // This probe is informational only. A failure status is ignored silently, an
                // exception is only logged, and the connector still counts as connected.
                var resp = await _http.GetAsync("/api/v1/app/state", ct);
                if (resp.IsSuccessStatusCode)
                {
                    var state = await resp.Content.ReadAsStringAsync(ct);
                    _logger.LogInformation("[SimAggregator] Локальный сервер: {State}", state);
                }
            }
            catch
            {
                _logger.LogInformation("[SimAggregator] Локальный сервер недоступен — используем только облако");
            }
        }

        IsConnected = true;
    }

    public Task DisconnectAsync()
    {
        // Only clears the flag. Local-server calls keep working, but cloud paths that check
        // IsConnected stop.
        IsConnected = false;
        _logger.LogInformation("[SimAggregator] Отключен");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Публикация номеров в SimAggregator.
    /// Локальный сервер (:8081): push номера в процесс → SMS приём без задержек.
    /// Облако: store в БД → покупка, автоответ, регистрация.
    /// </summary>
    public async Task PublishNumbersAsync(IEnumerable<NumberInfo> numbers, CancellationToken ct = default)
    {
        // A number is kept only if it has an ICCID and its phone has at least 11 characters after
        // leading '+' signs are stripped. For example, "+12345678901" gives 11 characters and is
        // kept, while "+1234567890" gives 10 and is dropped. Only length is checked, so a
        // non-digit phone can still fail long.Parse later.
        var validNumbers = numbers
            .Where(n => !string.IsNullOrEmpty(n.Iccid) && n.Phone.TrimStart('+').Length >= 11)
            .ToList();

        // An empty or fully filtered input sends nothing and leaves the country cache untouched.
        if (validNumbers.Count == 0) return;

        // Шаг 1: Локальное добавление (мгновенный SMS приём через cloud WebSocket)
        if (!string.IsNullOrEmpty(_config.BaseUrl))
        {
            try
            {
                // POST /api/v1/modems/numbers/push — принимает массив строк "phone iccid"
                var lines = validNumbers.Select(n => n.Phone.TrimStart('+') + " " + n.Iccid).ToList();
                // Serialized as {"numbers":["<phone without +> <iccid>", ...]}, one string per
                // number.
                var req = new { numbers = lines };

                var resp = await _http.PostAsJsonAsync("/api/v1/modems/numbers/push", req, ct);
                if (resp.IsSuccessStatusCode)
                {
                    _logger.LogInformation("[SimAggregator] Опубликовано {Count} номеров (локально)", lines.Count);
                    // The cache is filled here only when the local push succeeds. It is keyed by
                    // the phone string exactly as given, with any '+', so SendSmsAsync only finds
                    // a country when it gets the same form.
                    foreach (var n in validNumbers)
                        _phoneCountryCache[n.Phone] = (n.Country ?? "ar").ToLowerInvariant();
                    // Локальный сервер сам подключается к cloud WebSocket и получает SMS
                    return; // Не нужно дублировать через облако если локально работает
                }

                // A non-success status falls through to the cloud step, just as an exception does.
                var body = await resp.Content.ReadAsStringAsync(ct);
                _logger.LogWarning("[SimAggregator] Локальная публикация: {Status} {Body}", resp.StatusCode, body);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[SimAggregator] Локальная публикация недоступна, пробуем облако");
            }
        }

        // Шаг 2: Облачная публикация (покупка, автоответ, регистрация)
        if (IsConnected)
        {
            // Runs only when connected. If the local push failed and the connector is not
            // connected, the numbers are published nowhere and only the warning above records it.
            int pushed = 0;
            foreach (var num in validNumbers)
            {
                try
                {
                    var country = (num.Country ?? "ar").ToLowerInvariant();
                    var carrier = NormalizeCarrier(num.Operator);
                    // Written before the push, so the country is cached even when the cloud
                    // rejects the number.
                    _phoneCountryCache[num.Phone] = country;

                    // long.Parse throws on a phone containing non-digits; the catch below skips
                    // that number and continues with the rest.
                    var req = new CloudNumberPushRequest
                    {
                        Phone = long.Parse(num.Phone.TrimStart('+')),
                        Country = country,
                        Carrier = carrier,
                        Iccid = num.Iccid,
                    };

                    var resp = await _cloudHttp.PostAsJsonAsync("/api/numbers/push", req, ct);
                    // Rejected pushes are only missing from the count; their response bodies are
                    // not logged.
                    if (resp.IsSuccessStatusCode) pushed++;
                }
                catch { /* пропускаем номера без iccid или phone */ }
            }
            _logger.LogInformation("[SimAggregator] Опубликовано {Count}/{Total} номеров (облако)", pushed, validNumbers.Count);

            // Шаг 3: poolChannels/set для сопоставления сим → канал/порт в облаке
            if (!string.IsNullOrEmpty(_config.DeviceToken))
            {
                // Numbers without a COM port are left out, and each distinct port gets one request
                // carrying all of its numbers. Three numbers on one port and one on another give
                // two requests, and the log reads "x/2".
                var byPort = validNumbers
                    .Where(n => !string.IsNullOrEmpty(n.ComPort))
                    .GroupBy(n => n.ComPort!)
                    .ToList();

                int channelSet = 0;
                foreach (var portGroup in byPort)
                {
                    try
                    {
                        // Because the number list is built inside the try, a single unparsable
                        // phone makes that port's whole request skip. When DeviceName is empty,
                        // the lower-cased machine name is used instead.
                        var req = new CloudPoolChannelSetRequest
                        {
                            Numbers = portGroup.Select(n => new CloudPoolChannelNumber
                            {
                                Phone = long.Parse(n.Phone.TrimStart('+')),
                                Country = (n.Country ?? "ar").ToLowerInvariant(),
                                Carrier = NormalizeCarrier(n.Operator),
                                Iccid = n.Iccid ?? "",
                            }).ToList(),
                            DeviceToken = _config.DeviceToken,
                            Channel = 1,
                            ComPort = portGroup.Key,
                            DeviceName = !string.IsNullOrEmpty(_config.DeviceName) ? _config.DeviceName : Environment.MachineName.ToLowerInvariant(),
                            DeviceMode = "market",
                        };

                        var resp = await _cloudHttp.PostAsJsonAsync("/api/poolChannels/set", req, ct);
                        if (resp.IsSuccessStatusCode) channelSet++;
                    }
                    catch { }
                }
                _logger.LogInformation("[SimAggregator] poolChannels/set: {Count}/{Total} портов (облако)", channelSet, byPort.Count);
            }
        }
    }

    /// <summary>
    /// Uses only the local server, whatever the value of IsConnected. Errors, including non-success
    /// statuses, are logged and not rethrown.
    /// </summary>
    public async Task WithdrawNumberAsync(string phone, CancellationToken ct = default)
    {
        try
        {
            // Escaping turns a leading '+' into %2B so the phone stays a single path segment.
            var encoded = Uri.EscapeDataString(phone);
            var resp = await _http.DeleteAsync($"/api/v1/phone/{encoded}", ct);
            resp.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SimAggregator] Ошибка снятия {Phone}", phone);
        }
    }

    /// <summary>
    /// As with single withdrawal, this only affects the local server and swallows failures after
    /// logging them.
    /// </summary>
    public async Task WithdrawAllAsync(CancellationToken ct = default)
    {
        try
        {
            var resp = await _http.DeleteAsync("/api/v1/phone/all", ct);
            resp.EnsureSuccessStatusCode();
            _logger.LogInformation("[SimAggregator] Все номера сняты");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[SimAggregator] Ошибка снятия всех номеров");
        }
    }

    /// <summary>
    /// Отправка SMS в облако SimAggregator.
    /// Только через облачный API (POST /api/messages/store).
    /// </summary>
    public async Task SendSmsAsync(string phone, string sender, string message, DateTimeOffset receivedAt, CancellationToken ct = default)
    {
        // The message is dropped with only a warning; the caller gets no exception.
        if (!IsConnected)
        {
            _logger.LogWarning("[SimAggregator] SMS не отправлено — не подключен к облаку");
            return;
        }

        // A cache miss, for example a phone never published or given in another form, defaults the
        // country to "ar".
        _phoneCountryCache.TryGetValue(phone, out var country);
        // long.Parse throws on a non-numeric phone before any request is sent, and the exception
        // reaches the caller.
        var req = new CloudStoreMessageRequest
        {
            Phone = long.Parse(phone.TrimStart('+')),
            Sender = sender,
            Text = message,
            Timestamp = receivedAt.ToUnixTimeSeconds(),
            Country = country ?? "ar",
        };

        // The timestamp is sent as whole Unix seconds, so sub-second precision of receivedAt is
        // lost.
        var resp = await _cloudHttp.PostAsJsonAsync("/api/messages/store", req, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(ct);
            _logger.LogWarning("[SimAggregator] SMS ошибка {Status}: {Body} (phone={Phone})", resp.StatusCode, body, phone);
            // Called after the body is logged so the caller still gets an HttpRequestException.
            // The success log below is then not reached.
            resp.EnsureSuccessStatusCode();
        }

        _logger.LogInformation("[SimAggregator] SMS → облако: {Phone} от {Sender}", phone, sender);
    }

    public async Task<decimal> GetBalanceAsync(CancellationToken ct = default)
    {
        try
        {
            // When connected, reads the cloud supplier balance; otherwise queries the local
            // endpoint. Any failure, or a missing response body, returns 0, which looks the same
            // as a real zero balance.
            if (IsConnected)
                return (await _cloudHttp.GetFromJsonAsync<SupplierInfoResponse>("/api/suppliers/info", ct))?.Supplier?.Balance ?? 0;
            return (await _http.GetFromJsonAsync<BalanceResponse>("/api/v1/supplier/balance", ct))?.Balance ?? 0;
        }
        catch { return 0; }
    }

    public async Task<PlatformHealth> HealthCheckAsync(CancellationToken ct = default)
    {
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The request is sent even when not connected. Health needs both a success status and
            // IsConnected, and the message depends only on IsConnected.
            var resp = await _cloudHttp.GetAsync("/api/suppliers/info", ct);
            sw.Stop();
            return new PlatformHealth
            {
                IsHealthy = resp.IsSuccessStatusCode && IsConnected,
                Latency = sw.Elapsed,
                Message = IsConnected ? $"Cloud OK ({resp.StatusCode})" : "No JWT token",
            };
        }
        catch (Exception ex)
        {
            // On an exception Latency stays at its default value.
            return new PlatformHealth { IsHealthy = false, Message = ex.Message };
        }
    }

    /// <summary>
    /// Shape of the local balance endpoint's response, read only by GetBalanceAsync.
    /// </summary>
    private class BalanceResponse { public decimal Balance { get; set; } }

    // ── Проверка работоспособности номеров через облако ──────────

    /// <summary>Ping массива телефонов на облаке (POST /api/poolChannels/pingMany).</summary>
    public async Task PingManyAsync(IEnumerable<string> phones, CancellationToken ct = default)
    {
        if (!IsConnected) return;
        // Phones are sent as JSON numbers after '+' is stripped. One non-numeric entry throws
        // before any request, and a failure status throws to the caller.
        var req = new { phones = phones.Select(p => long.Parse(p.TrimStart('+'))).ToList() };
        var resp = await _cloudHttp.PostAsJsonAsync("/api/poolChannels/pingMany", req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Получить информацию о поставщике (GET /api/suppliers/info).</summary>
    public async Task<SupplierInfoResponse?> GetSupplierInfoAsync(CancellationToken ct = default)
    {
        // Unlike GetBalanceAsync, the local fallback does not catch errors, so failures propagate.
        if (IsConnected)
            return await _cloudHttp.GetFromJsonAsync<SupplierInfoResponse>("/api/suppliers/info", ct);
        return await _http.GetFromJsonAsync<SupplierInfoResponse>("/api/v1/supplier/info", ct);
    }

    /// <summary>Зарегистрировать номер в облаке (POST /api/iccids/push).</summary>
    public async Task PushIccidAsync(string phone, string iccid, CancellationToken ct = default)
    {
        if (!IsConnected) return;
        // The phone is sent as a number and the ICCID under the key "iccid". Nothing is sent while
        // disconnected.
        var req = new { phone = long.Parse(phone.TrimStart('+')), iccid };
        var resp = await _cloudHttp.PostAsJsonAsync("/api/iccids/push", req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Установить channel номера на локальном сервере (POST /api/v1/phone/channel).</summary>
    public async Task SetPoolChannelAsync(string phone, int channel, CancellationToken ct = default)
    {
        // This and the following local setters pass the phone string unchanged, without converting
        // it to a number, and do not check IsConnected. Each one throws on a non-success status.
        var req = new SetPoolChannelRequest { Phone = phone, Channel = channel };
        var resp = await _http.PostAsJsonAsync("/api/v1/phone/channel", req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Сбросить все каналы на локальном сервере (POST /api/v1/phone/channels/reset).</summary>
    public async Task ResetAllChannelsAsync(CancellationToken ct = default)
    {
        // Posts with no body; resetting all channels needs only the endpoint itself.
        var resp = await _http.PostAsync("/api/v1/phone/channels/reset", null, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Установить баланс для номера (POST /api/v1/phone/balance).</summary>
    public async Task SetBalanceAsync(string phone, string balance, CancellationToken ct = default)
    {
        var req = new SetBalanceRequest { Phone = phone, Balance = balance };
        var resp = await _http.PostAsJsonAsync("/api/v1/phone/balance", req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>Установить настройку auto_receive и т.д. для номера (POST /api/v1/phone/setting).</summary>
    public async Task SetPhoneSettingAsync(string phone, string key, string value, CancellationToken ct = default)
    {
        var req = new SetPhoneSettingRequest { Phone = phone, Key = key, Value = value };
        var resp = await _http.PostAsJsonAsync("/api/v1/phone/setting", req, ct);
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Получает earnings по SIM из /api/devices/{token}/info поля numberMap.
    /// Возвращает dict[phone -> earnings]. Только SIM с earnings > 0.
    /// </summary>
    public async Task<Dictionary<string, decimal>?> GetCloudEarningsAsync(CancellationToken ct = default)
    {
        // Returns null when disconnected, without a device token, when the response has no
        // numberMap, or on HTTP errors and cancellation or timeout. Other exceptions, such as
        // malformed JSON, propagate. If every SIM has zero earnings, it returns an empty
        // dictionary instead.
        if (!IsConnected || string.IsNullOrEmpty(_config.DeviceToken))
            return null;

        try
        {
            var info = await _cloudHttp.GetFromJsonAsync<CloudDeviceInfoResponse>(
                $"/api/devices/{_config.DeviceToken}/info", ct);
            if (info?.NumberMap == null) return null;

            var result = new Dictionary<string, decimal>();
            foreach (var (phone, entry) in info.NumberMap)
            {
                if (entry.Earnings > 0)
                {
                    // Keys are given a leading '+', for example "12345678901" becomes
                    // "+12345678901", to match the form used elsewhere. If a key with '+' and one
                    // without both normalize to the same string, the later entry wins.
                    var normalized = phone.StartsWith('+') ? phone : "+" + phone;
                    result[normalized] = entry.Earnings;
                }
            }
            _logger.LogDebug("[SimAggregator] Cloud earnings: {Count} SIM с earnings > 0 из {Total}",
                result.Count, info.NumberMap.Count);
            return result;
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning("[SimAggregator] Cloud earnings ошибка: {Msg}", ex.Message);
            return null;
        }
        catch (TaskCanceledException)
        {
            return null;
        }
    }

    /// <summary>Нормализует carrier → локальное имя оператора без суффикса-условия МРИ.
    /// "Tigo PY Con MRI" → "tigo", "Claro AR Sin MRI" → "claro". Облако единое без mode-зависимых операторов.</summary>
    private static string NormalizeCarrier(string? op)
    {
        // Both null and empty operators map to "unknown".
        if (string.IsNullOrEmpty(op)) return "unknown";
        // Keeps only the first whitespace-separated word, in lower case; for example "Personal"
        // becomes "personal".
        return op.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0].ToLowerInvariant();
    }
}

// ── Ping request ───────────────────────────────────────────────

public class PingRequest
{
    /// <summary>
    /// Unlike the cloud payloads, which send phones as numbers, this model serializes phones as
    /// strings.
    /// </summary>
    [JsonPropertyName("phones")] public List<string> Phones { get; set; } = new();
}

// ── Cloud API request модели ───────────────────────────────────────

/// <summary>Запрос на публикацию номера в облако: POST /api/numbers/push</summary>
public class CloudNumberPushRequest
{
    /// <summary>
    /// Serialized as a JSON number, so the phone must be digits only, without '+'.
    /// </summary>
    [JsonPropertyName("phone")] public long Phone { get; set; }
    [JsonPropertyName("imsi")] public string? Imsi { get; set; }
    [JsonPropertyName("iccid")] public string? Iccid { get; set; }
    [JsonPropertyName("country")] public string Country { get; set; } = string.Empty;
    [JsonPropertyName("carrier")] public string Carrier { get; set; } = string.Empty;
}

// ── cloud info response ───────────────────────────

/// <summary>Ответ GET /api/devices/{token}/info — содержит device и numberMap.</summary>
public class CloudDeviceInfoResponse
{
    [JsonPropertyName("device")] public CloudDeviceInfo? Device { get; set; }
    /// <summary>
    /// Keys are phone strings exactly as the cloud returns them; GetCloudEarningsAsync adds the '+'
    /// prefix.
    /// </summary>
    [JsonPropertyName("numberMap")] public Dictionary<string, CloudNumberMapEntry>? NumberMap { get; set; }
}

/// <summary>numberMap entry: phone-number → метаданные + earnings.</summary>
public class CloudNumberMapEntry
{
    [JsonPropertyName("phone")] public long Phone { get; set; }
    /// <summary>
    /// Only entries with a value above zero reach the result of GetCloudEarningsAsync.
    /// </summary>
    [JsonPropertyName("earnings")] public decimal Earnings { get; set; }
    [JsonPropertyName("comPort")] public string? ComPort { get; set; }
    [JsonPropertyName("country")] public string? Country { get; set; }
    [JsonPropertyName("carrier")] public string? Carrier { get; set; }
    [JsonPropertyName("iccid")] public string? Iccid { get; set; }
}

/// <summary>Ответ GET /api/suppliers/info.</summary>
public class SupplierInfoResponse
{
    /// <summary>
    /// Shared by ConnectAsync, GetBalanceAsync, HealthCheckAsync and GetSupplierInfoAsync. Supplier
    /// may be null, which those callers treat as a zero balance.
    /// </summary>
    [JsonPropertyName("supplier")] public SupplierInfoData? Supplier { get; set; }
}

public class SupplierInfoData
{
    [JsonPropertyName("numericId")] public int NumericId { get; set; }
    /// <summary>
    /// GetBalanceAsync returns this value, and ConnectAsync logs it with two decimals next to
    /// NumericId.
    /// </summary>
    [JsonPropertyName("balance")] public decimal Balance { get; set; }
    [JsonPropertyName("referralBalance")] public decimal ReferralBalance { get; set; }
    [JsonPropertyName("imeiChangeDisabled")] public bool ImeiChangeDisabled { get; set; }
}
