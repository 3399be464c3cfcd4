/*
 * Connects the middleware to a SIM-number platform through a Socket.IO channel for live events and
 * a REST client for account and bulk calls. ConnectAsync opens the socket on the /numbers path,
 * wires the server events and starts a republish timer. PublishNumbersAsync stores the caller's
 * number list, which is re-sent as add_number messages on that timer and whenever the server sends
 * get_numbers. Incoming update_number and bought_service messages are raised as the
 * OnNumberRequested and OnEarningReceived events. SMS delivery waits up to 20 seconds for a
 * per-message acknowledgement. ConnectAsync must run first, or publishing and SMS sending reach
 * only local state.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SocketIOClient;
using SimMiddleware.Core.Currency;
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Platforms.OnlineSim;

/// <summary>
/// OnlineSIM платформа-коннектор.
/// Использует Socket.io для получения запросов на номера и REST API для управления.
/// </summary>
public class OnlineSimConnector : IPlatformConnector, IAsyncDisposable
{
    private readonly HttpClient _http;
    private readonly IOptionsMonitor<OnlineSimConfig> _configMonitor;
    private readonly ILogger<OnlineSimConnector> _logger;
    private readonly ICurrencyConverter _currency;
    private SocketIO? _socket;
    private Timer? _publishTimer;
    /// <summary>
    /// Last list given to PublishNumbersAsync, kept for republishing after get_numbers or a timer
    /// tick. It is also the lock object, because socket callbacks, the timer and callers touch it
    /// from different threads.
    /// </summary>
    private readonly List<NumberInfo> _publishedNumbers = new();

    /// <summary>
    /// Each access reads the monitor's current value, so ConnectAsync picks up changed settings.
    /// The HTTP address, header and timer periods, however, are fixed when they are first set.
    /// </summary>
    private OnlineSimConfig _config => _configMonitor.CurrentValue;

    public string PlatformName => "onlinesim";
    public bool IsConnected => _socket?.Connected ?? false;

    /// <summary>
    /// Only the last subscriber's NumberResponse comes back when several handlers are attached, as
    /// with any multicast Func delegate.
    /// </summary>
    public event Func<NumberRequest, Task<NumberResponse>>? OnNumberRequested;
    /// <summary>
    /// Arguments are phone number, service, full sum in USD and income in USD, in that order.
    /// </summary>
    public event Action<string, string, decimal, decimal>? OnEarningReceived;

    public OnlineSimConnector(
        HttpClient httpClient,
        IOptionsMonitor<OnlineSimConfig> config,
        ILogger<OnlineSimConnector> logger,
        ICurrencyConverter currency)
    {
        _http = httpClient;
        _configMonitor = config;
        _logger = logger;
        _currency = currency;

        // Set once on the injected client, so a later BaseUrl change does not reach REST calls
        // made by this instance.
        _http.BaseAddress = new Uri(_config.BaseUrl);
        // TryAddWithoutValidation skips the header parser's format checks on the "Bearer {key}"
        // value.
        _http.DefaultRequestHeaders.TryAddWithoutValidation(
            "Apikey",
            $"Bearer {_config.ApiKey}");
    }

    #region IPlatformConnector

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        // With no key, no socket is created, so IsConnected stays false and every emit path below
        // returns early.
        if (string.IsNullOrEmpty(_config.ApiKey))
        {
            _logger.LogWarning("[OnlineSIM] ApiKey пустой, пропускаем подключение");
            return;
        }

        var query = new System.Collections.Specialized.NameValueCollection
        {
            ["token"] = _config.ApiKey,
            ["version"] = "2.0.0",
            ["client_version"] = "SimMiddleware 1.0 - Windows_NT"
        };

        // The /numbers path is appended to the configured host:port, and the token travels in the
        // query string.
        _socket = new SocketIO(
            new Uri($"{_config.SocketUrl}/numbers"),
            new SocketIOOptions
            {
                Query = query,
                ConnectionTimeout = TimeSpan.FromSeconds(30),
                Reconnection = true,
                ReconnectionAttempts = 1000
            });

        _socket.OnConnected += (_, _) =>
            _logger.LogInformation("[OnlineSIM] Socket.io подключен (id={Id})", _socket.Id);
        _socket.OnDisconnected += (_, reason) =>
            _logger.LogWarning("[OnlineSIM] Socket.io отключен: {Reason}", reason);
        _socket.OnError += (_, error) =>
            _logger.LogError("[OnlineSIM] Socket.io ошибка: {Error}", error);
        _socket.OnReconnectAttempt += (_, attempt) =>
            _logger.LogDebug("[OnlineSIM] Переподключение #{Attempt}", attempt);

        // Подписки на серверные события
        _socket.On("update_config", _ =>
        {
            _logger.LogDebug("[OnlineSIM] Получен update_config (каталог стран)");
            return Task.CompletedTask;
        });

        // The server asks for the current catalogue, so the stored list is sent again. Nothing is
        // sent when the list is empty.
        _socket.On("get_numbers", async _ =>
        {
            _logger.LogInformation("[OnlineSIM] Сервер запросил номера (get_numbers)");
            List<NumberInfo> snapshot;
            // The list is copied under the lock because awaiting is not allowed inside a lock.
            // Without the copy, PublishNumbersAsync could change the list while emits run.
            lock (_publishedNumbers)
            {
                snapshot = new List<NumberInfo>(_publishedNumbers.Count);
                snapshot.AddRange(_publishedNumbers);
            }

            if (snapshot.Count > 0)
                await EmitNumbersAsync(snapshot);
        });

        _socket.On("update_number", async ctx =>
        {
            try
            {
                // Status-only updates arrive with no service; they are logged and then dropped by
                // the check below.
                var data = ctx.GetValue<UpdateNumberEvent>(0);
                if (data?.Service != null)
                {
                    _logger.LogInformation(
                        "[OnlineSIM] update_number: {Number} service={Service} status={Status}",
                        data?.Number,
                        data?.Service,
                        data?.Status);
                }
                else
                {
                    _logger.LogDebug(
                        "[OnlineSIM] update_number status: {Number} status={Status}",
                        data?.Number,
                        data?.Status);
                }

                if (data?.Number == null || data.Service == null)
                {
                    return;
                }

                if (OnNumberRequested != null)
                {
                    var request = new NumberRequest
                    {
                        Platform = PlatformName,
                        Phone = data.Number,
                        Service = data.Service,
                        OrderId = data.OrderId?.ToString()
                    };
                    // The handler's NumberResponse is awaited but not sent back over the socket.
                    // Exceptions from handlers are caught and logged so the socket callback does
                    // not fault.
                    await OnNumberRequested(request);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OnlineSIM] Ошибка обработки update_number");
            }
        });

        _socket.On("bought_service", async ctx =>
        {
            try
            {
                var data = ctx.GetValue<BoughtServiceEvent>(0);
                // A missing payload converts as zero, but the earnings event below still needs a
                // number before it fires.
                var sumUsd = await _currency.ConvertRubToUsdAsync(data?.Sum ?? 0);
                var incomeUsd = await _currency.ConvertRubToUsdAsync(data?.Income ?? 0);
                _logger.LogInformation(
                    "[OnlineSIM] bought_service: number={Number} service={Service} sum={Sum}₽(${SumUsd}) income={Income}₽(${IncomeUsd})",
                    data?.Number, data?.Service, data?.Sum, sumUsd, data?.Income, incomeUsd);

                if (data?.Number != null)
                    OnEarningReceived?.Invoke(
                        data.Number,
                        data.Service ?? "unknown",
                        sumUsd,
                        incomeUsd);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[OnlineSIM] Ошибка обработки bought_service");
            }
        });

        // Ban and unban messages are only logged; the published list is left unchanged.
        _socket.On("ban_number", ctx =>
        {
            _logger.LogWarning("[OnlineSIM] ban_number: {Data}", ctx.ToString());
            return Task.CompletedTask;
        });

        _socket.On("un_ban_number", ctx =>
        {
            _logger.LogInformation("[OnlineSIM] un_ban_number: {Data}", ctx.ToString());
            return Task.CompletedTask;
        });

        // On failure the method returns before the timer starts, so there is no periodic
        // republishing until ConnectAsync succeeds.
        try
        {
            await _socket.ConnectAsync();
            _logger.LogInformation("[OnlineSIM] Подключение к {Url}", _config.SocketUrl);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OnlineSIM] Не удалось подключиться к {Url}", _config.SocketUrl);
            return;
        }

        // The first tick comes one full interval after connecting, not immediately. The returned
        // task is discarded, and errors are logged inside PublishNumbersPeriodicAsync.
        _publishTimer = new Timer(
            _ => _ = PublishNumbersPeriodicAsync(),
            null,
            TimeSpan.FromSeconds(_config.PublishIntervalSeconds),
            TimeSpan.FromSeconds(_config.PublishIntervalSeconds));
    }

    public async Task DisconnectAsync()
    {
        // The timer stops first so no tick emits on a socket that is being torn down.
        _publishTimer?.Dispose();
        _publishTimer = null;

        if (_socket != null)
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                // The remote clear gets its own 5-second limit because DisconnectAsync takes no
                // token. It runs only when a socket exists, and any failure is swallowed so
                // shutdown continues.
                await _http.PostAsync("api/resellers/clearAllNumber", null, cts.Token);
            }
            catch { /* при shutdown — не критично */ }

            // The local list is kept, so a later ConnectAsync can republish it when the server
            // sends get_numbers.
            await _socket.DisconnectAsync();
            _socket.Dispose();
            _socket = null;
        }

        _logger.LogInformation("[OnlineSIM] Отключен");
    }

    public async Task PublishNumbersAsync(IEnumerable<NumberInfo> numbers, CancellationToken ct = default)
    {
        // The input is materialised once so the same items are stored and emitted even if the
        // sequence is lazy.
        var list = numbers.ToList();

        lock (_publishedNumbers)
        {
            // The list is replaced, not merged. An empty input clears it locally but sends no
            // removal to the server.
            _publishedNumbers.Clear();
            _publishedNumbers.AddRange(list);
        }

        await EmitNumbersAsync(list);
    }

    public async Task WithdrawNumberAsync(string phone, CancellationToken ct = default)
    {
        // Удаляем из локального списка
        lock (_publishedNumbers)
        {
            // Matching uses the phone exactly as stored, while the emit below sends it without the
            // leading plus.
            _publishedNumbers.RemoveAll(n => n.Phone == phone);
        }

        // When disconnected, the number is still dropped locally, so later republishing skips it.
        if (_socket?.Connected ?? false)
        {
            await _socket.EmitAsync("remove_number", [StripPlus(phone)]);
            _logger.LogDebug("[OnlineSIM] remove_number: {Phone}", phone);
        }
    }

    public async Task WithdrawAllAsync(CancellationToken ct = default)
    {
        // The local list is cleared before the HTTP call, so it stays empty even if the remote
        // clear fails.
        lock (_publishedNumbers)
        {
            _publishedNumbers.Clear();
        }

        try
        {
            // The error is logged, not thrown, so callers cannot tell whether the remote clear
            // happened.
            await _http.PostAsync("api/resellers/clearAllNumber", null, ct);
            _logger.LogDebug("[OnlineSIM] clearAllNumber");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[OnlineSIM] Ошибка clearAllNumber");
        }
    }

    public async Task SendSmsAsync(string phone, string sender, string message, DateTimeOffset receivedAt, CancellationToken ct = default)
    {
        if (_socket?.Connected != true)
        {
            _logger.LogWarning("[OnlineSIM] Не подключен, SMS не отправлено: {Phone}", phone);
            return;
        }

        var number = StripPlus(phone);
        var data = new
        {
            number,
            call = false,
            sender,
            message
        };

        // Регистрируем ACK-слушатель ДО отправки (снимается после ACK)
        var ackEvent = $"add_message_{number}{sender}";
        // The acknowledgement event name joins the stripped number and the sender with no
        // separator. For example, "+123" and "X" give "add_message_123X".
        var tcs = new TaskCompletionSource<string>();
        // The one-shot listener is registered before the emit so a fast acknowledgement is not
        // missed.
        _socket.Once(ackEvent, ctx =>
        {
            try
            {
                tcs.TrySetResult(ctx.ToString());
            }
            catch
            {
                tcs.TrySetResult("parse_error");
            }
            return Task.CompletedTask;
        });

        await _socket.EmitAsync("add_message", [data]);

        _logger.LogInformation(
            "[OnlineSIM] add_message: {Phone} от {Sender} msg={Msg}", phone, sender, message);

        // Ждём ACK от сервера
        var ackTask = tcs.Task;
        // This wait ignores ct. On timeout the method only logs and returns normally, so callers
        // see no failure.
        var timeout = Task.Delay(20000);
        var completed = await Task.WhenAny(ackTask, timeout);
        if (completed == ackTask)
        {
            _logger.LogInformation(
                "[OnlineSIM] add_message ACK: {Phone} → {Result}", phone, ackTask.Result);
        }
        else
        {
            _logger.LogWarning(
                "[OnlineSIM] add_message TIMEOUT (20s): {Phone}", phone);
        }
    }

    public async Task<decimal> GetBalanceAsync(CancellationToken ct = default)
    {
        try
        {
            var auth = await _http.GetFromJsonAsync<AuthMeResponse>("api/auth/me", ct);
            // The balance is read from the income field, the same field GetTotalIncomeUsdAsync
            // uses. A missing body gives zero, and any HTTP or parse error also returns 0.
            var balanceRub = auth?.Balance?.Income ?? 0m;
            return await _currency.ConvertRubToUsdAsync(balanceRub);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[OnlineSIM] Ошибка получения баланса");
            return 0;
        }
    }

    public async Task<decimal> GetTotalIncomeUsdAsync(CancellationToken ct = default)
    {
        try
        {
            var auth = await _http.GetFromJsonAsync<AuthMeResponse>("api/auth/me", ct);
            var incomeRub = auth?.Balance?.Income ?? 0m;
            // Zero or negative income returns 0 without calling the converter.
            if (incomeRub <= 0) return 0m;
            return await _currency.ConvertRubToUsdAsync(incomeRub);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[OnlineSIM] Ошибка получения income");
            return 0m;
        }
    }

    public async Task<NumberResponse> HandleGetNumberCallbackAsync(GetNumberCallback callback)
    {
        // With no subscriber, the request is refused with a reason instead of throwing.
        if (OnNumberRequested == null)
            return new NumberResponse { Accepted = false, RejectReason = "No handler" };

        var request = new NumberRequest
        {
            Platform = PlatformName,
            Phone = callback.Number,
            Service = callback.Service,
            OrderId = callback.OrderId
        };

        return await OnNumberRequested(request);
    }

    public Task<SimMiddleware.Core.Platforms.PlatformHealth> HealthCheckAsync(CancellationToken ct = default)
    {
        // Health is only the socket flag; no REST call is made.
        var connected = _socket?.Connected ?? false;
        return Task.FromResult(new SimMiddleware.Core.Platforms.PlatformHealth
        {
            IsHealthy = connected,
            Message = connected ? "Socket.io connected" : "Disconnected"
        });
    }

    #endregion

    #region Private

    private async Task EmitNumbersAsync(List<NumberInfo> numbers)
    {
        // When not connected nothing is sent. The stored list stays, so the timer or get_numbers
        // sends it later.
        if (_socket?.Connected != true)
        {
            _logger.LogDebug("[OnlineSIM] Не подключен, публикация отложена");
            return;
        }

        foreach (var n in numbers)
        {
            // Each number is its own add_number emit. port_id is an empty string when ComPort is
            // null, and unknown countries map to 0. operator is always 0, and rent is 1 unless
            // RentAvailable is explicitly false, so null also gives 1.
            var data = new
            {
                number = StripPlus(n.Phone),
                port_id = n.ComPort ?? "",
                country_id = ParseCountryId(n.Country),
                @operator = 0,
                rent = n.RentAvailable != false ? 1 : 0
            };

            await _socket.EmitAsync("add_number", [data]);
        }

        _logger.LogInformation("[OnlineSIM] Опубликовано {Count} номеров", numbers.Count);
    }

    /// <summary>
    /// Timer callback: it copies the list under the lock and catches all errors, because the task
    /// it returns is never observed.
    /// </summary>
    private async Task PublishNumbersPeriodicAsync()
    {
        try
        {
            List<NumberInfo> snapshot;
            lock (_publishedNumbers)
            {
                snapshot = new List<NumberInfo>(_publishedNumbers.Count);
                snapshot.AddRange(_publishedNumbers);
            }

            if (snapshot.Count > 0)
                await EmitNumbersAsync(snapshot);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[OnlineSIM] Ошибка периодической публикации");
        }
    }

    /// <summary>Маппинг ISO кода страны в числовой country_id OnlineSIM (E.164 calling code)</summary>
    private static int ParseCountryId(string? country) => country?.ToUpperInvariant() switch
    {
        "AR" => 54,
        "RU" => 7,
        "US" => 1,
        "GB" => 44,
        "BR" => 55,
        "UA" => 380,
        "KZ" => 77,
        "BY" => 375,
        "PL" => 48,
        "DE" => 49,
        "FR" => 33,
        "NL" => 31,
        "EE" => 372,
        "LV" => 371,
        "MD" => 373,
        "KG" => 996,
        "PH" => 63,
        _ => 0
    };

    /// <summary>
    /// TrimStart removes every leading plus, so "++44" becomes "44". A number without a plus is
    /// returned unchanged.
    /// </summary>
    private static string StripPlus(string phone) => phone.TrimStart('+');

    #endregion

    /// <summary>
    /// Unlike DisconnectAsync, this sends no remote clear and leaves the fields set.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _publishTimer?.Dispose();
        if (_socket != null)
        {
            await _socket.DisconnectAsync();
            _socket.Dispose();
        }
    }
}
