using System.Diagnostics;
using System.Globalization;
using System.Net.WebSockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Platforms.HeroSms;

// Протокол HeroSMS поверх WebSocket. Каждый бинарный кадр = gzip одного сообщения; сообщение — значения
// MessagePack подряд. bindingId — цифры номера (ulong); суммы — доллары строкой (InvariantCulture).
// Запрос клиента: команда (int), затем поля:
//   CMD_AUTH: login, md5(password), apiKey
//   CMD_SET_SIM_ONLINE | CMD_SET_SIM_ONLINE_GOIP: режим (int), затем по режиму:
//     SIM_ONLINE_MODE_STATUS: bindingId, online (bool), iccid|nil, countryId|nil, operatorId|nil
//     SIM_ONLINE_MODE_SMS: bindingId, отправитель, текст, время приёма (unix-секунды, long)
//     SIM_ONLINE_MODE_KEEPALIVE: —
//     SIM_ONLINE_MODE_EARNINGS: массив bindingId
//   CMD_SESSION_SYNC: —
//   CMD_ADD_ACTIVATION (ответ на заказ, сервер не отвечает): activationId (long), accepted (bool), причина|nil
// Ответ сервера: заголовок HeroResponse (команда запроса, код, описание|nil, rulesId), затем данные:
//   CMD_AUTH: deviceId, partnerId, deviceToken, каталог map32: префикс ICCID → три служебных поля,
//     operatorId, operator, countryId, country, balanceUssd|nil, enabled
//   SIM_ONLINE_MODE_EARNINGS: map32 bindingId → сумма; CMD_SESSION_SYNC: баланс
// Push сервера (тот же заголовок, код 0):
//   CMD_ADD_ACTIVATION: bindingId, сервис, activationId (long) — заказ номера
//   CMD_DATA_UPLOAD: map32 bindingId → накопленная сумма — начисления

/// <summary>
/// HeroSMS платформа-коннектор: бинарный протокол (MessagePack + gzip) по WebSocket.
/// Публикация номеров по ICCID из каталога сессии, заказы и начисления — push от сервера.
/// </summary>
public class HeroSmsConnector : IPlatformConnector
{
    /// <summary>
    /// Bounds both the connect and each request's wait for its reply.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    private readonly IOptionsMonitor<HeroSmsConfig> _configMonitor;
    private readonly ILogger<HeroSmsConnector> _logger;
    /// <summary>
    /// Replies carry only the command number, not a request id. Keeping one request in flight is
    /// what lets _pending match them.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1); // один запрос за раз
    /// <summary>
    /// Holds the bindingIds this session set online, so WithdrawAllAsync knows what to take
    /// offline. Cleared on close.
    /// </summary>
    private readonly HashSet<ulong> _online = new();
    private ClientWebSocket? _ws;
    private HeroAuthSession? _session;
    private TaskCompletionSource<HeroResponse>? _pending;
    private int _pendingCommand;

    /// <summary>
    /// Read on each use, so config changes apply to the next call. ConnectAsync takes one snapshot
    /// for the whole connect.
    /// </summary>
    private HeroSmsConfig _config => _configMonitor.CurrentValue;

    /// <summary>Команда онлайн/офлайн статуса SIM по режиму из конфигурации.</summary>
    private int StatusCommand => string.Equals(_config.Mode, "goip", StringComparison.OrdinalIgnoreCase)
        ? HeroProtocol.CMD_SET_SIM_ONLINE_GOIP
        : HeroProtocol.CMD_SET_SIM_ONLINE;

    public string PlatformName => "herosms";
    /// <summary>
    /// Requires finished auth and an open socket. A dropped socket turns this false even though
    /// _session stays set.
    /// </summary>
    public bool IsConnected => _session != null && _ws?.State == WebSocketState.Open;

    public event Func<NumberRequest, Task<NumberResponse>>? OnNumberRequested;

    /// <summary>Начисления от сервера (push): телефон → накопленная сумма в долларах.</summary>
    public event Action<Dictionary<string, decimal>>? OnEarningsReceived;

    public HeroSmsConnector(IOptionsMonitor<HeroSmsConfig> config, ILogger<HeroSmsConnector> logger)
    {
        _configMonitor = config;
        _logger = logger;
    }

    public async Task ConnectAsync(CancellationToken ct = default)
    {
        var config = _config;
        if (string.IsNullOrEmpty(config.ApiKey) || string.IsNullOrEmpty(config.Login))
        {
            _logger.LogWarning("[HeroSMS] ApiKey или Login не заданы, пропускаем подключение");
            return;
        }

        // The previous socket is dropped first; its receive loop then sees a different _ws and
        // exits quietly.
        await CloseSocketAsync();
        var ws = new ClientWebSocket();
        var userAgent = HeroProtocol.GetUserAgentForUrl(config.BaseUrl);
        if (userAgent != null)
            ws.Options.SetRequestHeader("User-Agent", userAgent);
        try
        {
            // http(s):// → ws(s)://
            var url = config.BaseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? "ws" + config.BaseUrl[4..]
                : config.BaseUrl;
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);
            await ws.ConnectAsync(new Uri(url), cts.Token);
        }
        catch (Exception ex)
        {
            _logger.LogError("[HeroSMS] Не удалось подключиться к {Url}: {Error}", config.BaseUrl, ex.Message);
            ws.Dispose();
            return;
        }

        _ws = ws;
        // The loop must run before the auth request, because replies reach RequestAsync only
        // through it. It is not awaited and ends with the socket.
        _ = ReceiveLoopAsync(ws);

        var response = await RequestAsync(HeroProtocol.CMD_AUTH, ct,
            config.Login, HeroProtocol.Md5Hash(config.Password), config.ApiKey);
        // A missing reply and an unparsable session both count as failed auth.
        var session = response?.ParseAuthSession();
        if (session == null)
        {
            _logger.LogWarning("[HeroSMS] Авторизация не выполнена, отключаемся");
            await CloseSocketAsync();
            return;
        }

        // The session is kept even when the catalog failed to parse. Numbers not found in it are
        // skipped at publish.
        if (session._catalogParseError != null)
            _logger.LogError("[HeroSMS] Ошибка разбора каталога SIM: {Error}", session._catalogParseError);
        // Set last, so IsConnected stays false and other calls return early until auth completes.
        _session = session;
        _logger.LogInformation(
            "[HeroSMS] Подключен к {Url}: deviceId={DeviceId}, partnerId={PartnerId}, каталог {Count} префиксов",
            config.BaseUrl, session.DeviceId, session.PartnerId, session.SimCatalog.Count);
    }

    public async Task DisconnectAsync()
    {
        await CloseSocketAsync();
        _logger.LogInformation("[HeroSMS] Отключен");
    }

    /// <summary>Номер ставится онлайн, если его ICCID есть в каталоге сессии; остальные пропускаются.</summary>
    public async Task PublishNumbersAsync(IEnumerable<NumberInfo> numbers, CancellationToken ct = default)
    {
        // A local copy, because a concurrent close nulls _session.
        var session = _session;
        if (!IsConnected || session == null)
        {
            _logger.LogDebug("[HeroSMS] Не подключен, публикация отложена");
            return;
        }

        var published = 0;
        foreach (var n in numbers)
        {
            var entry = n.Iccid == null ? null : session.FindByIccid(n.Iccid);
            // Also skipped when ICCID is null or the phone is not a plain number.
            if (entry == null || BindingId(n.Phone) is not { } bindingId)
            {
                _logger.LogDebug("[HeroSMS] {Phone}: ICCID {Iccid} нет в каталоге, пропуск", n.Phone, n.Iccid);
                continue;
            }

            // Field order follows the protocol: mode, bindingId, online, ICCID, countryId,
            // operatorId.
            var response = await RequestAsync(StatusCommand, ct, HeroProtocol.SIM_ONLINE_MODE_STATUS,
                bindingId, true, n.Iccid, entry.CountryId, entry.OperatorId);
            // RequestAsync already logged the failure; the number stays out of _online.
            if (response == null) continue;
            lock (_online) _online.Add(bindingId);
            published++;
        }

        _logger.LogInformation("[HeroSMS] Опубликовано {Count} номеров", published);
    }

    public async Task WithdrawNumberAsync(string phone, CancellationToken ct = default)
    {
        if (BindingId(phone) is { } bindingId)
            await SetOfflineAsync(bindingId, ct);
    }

    public async Task WithdrawAllAsync(CancellationToken ct = default)
    {
        ulong[] online;
        // A snapshot is needed because SetOfflineAsync removes from the set during the loop. The
        // logged count is attempts, not successes.
        lock (_online) online = _online.ToArray();
        foreach (var bindingId in online)
            await SetOfflineAsync(bindingId, ct);
        _logger.LogInformation("[HeroSMS] Снято {Count} номеров", online.Length);
    }

    public async Task SendSmsAsync(string phone, string sender, string message, DateTimeOffset receivedAt, CancellationToken ct = default)
    {
        if (!IsConnected || BindingId(phone) is not { } bindingId)
        {
            _logger.LogWarning("[HeroSMS] Не подключен, SMS не отправлено: {Phone}", phone);
            return;
        }

        // Always CMD_SET_SIM_ONLINE, whatever Mode says. The time is a long of unix seconds,
        // matching the long case in SendAsync.
        var response = await RequestAsync(HeroProtocol.CMD_SET_SIM_ONLINE, ct, HeroProtocol.SIM_ONLINE_MODE_SMS,
            bindingId, sender, message, receivedAt.ToUnixTimeSeconds());
        // Throwing lets the SMS router count this platform as failed.
        if (response == null)
            throw new InvalidOperationException($"[HeroSMS] SMS не принято сервером: {phone}");
        _logger.LogInformation("[HeroSMS] SMS → сервер: {Phone} от {Sender}", phone, sender);
    }

    public async Task<decimal> GetBalanceAsync(CancellationToken ct = default)
    {
        // 0 also comes back when disconnected or when the request failed, the same as a real zero
        // balance.
        if (!IsConnected) return 0;
        var response = await RequestAsync(HeroProtocol.CMD_SESSION_SYNC, ct);
        // Parsed with '.' whatever the system culture ("12.50" → 12.50). A malformed amount throws
        // FormatException to the caller.
        return response == null ? 0 : ParseAmount(DataReader(response).ReadString());
    }

    public async Task<PlatformHealth> HealthCheckAsync(CancellationToken ct = default)
    {
        if (!IsConnected)
            return new PlatformHealth { IsHealthy = false, Message = "Disconnected" };

        // Latency includes any wait for _sendLock behind other requests.
        var sw = Stopwatch.StartNew();
        var response = await RequestAsync(HeroProtocol.CMD_SET_SIM_ONLINE, ct, HeroProtocol.SIM_ONLINE_MODE_KEEPALIVE);
        sw.Stop();
        return response == null
            ? new PlatformHealth { IsHealthy = false, Message = "Keepalive без ответа" }
            : new PlatformHealth { IsHealthy = true, Latency = sw.Elapsed, Message = "Keepalive OK" };
    }

    /// <summary>Накопленные начисления по SIM: bindingId → телефон из карты, ответ — телефон → доллары.</summary>
    public async Task<Dictionary<string, decimal>> RequestPerSimEarningsAsync(
        Dictionary<ulong, string> bindingIdMap, CancellationToken ct = default)
    {
        if (!IsConnected) return new();
        // Keys is an ICollection<ulong> and is written as an array; an empty map still sends an
        // empty array.
        var response = await RequestAsync(HeroProtocol.CMD_SET_SIM_ONLINE, ct,
            HeroProtocol.SIM_ONLINE_MODE_EARNINGS, bindingIdMap.Keys);
        if (response == null) return new();
        // Ids missing from the map are dropped from the result.
        var earnings = ReadEarnings(DataReader(response), id => bindingIdMap.GetValueOrDefault(id));
        _logger.LogDebug("[HeroSMS] Earnings: {Count} SIM из {Total}", earnings.Count, bindingIdMap.Count);
        return earnings;
    }

    #region Private

    private async Task SetOfflineAsync(ulong bindingId, CancellationToken ct)
    {
        if (!IsConnected) return;
        // nil is sent for ICCID, country and operator. The id leaves _online only when the server
        // accepts.
        if (await RequestAsync(StatusCommand, ct, HeroProtocol.SIM_ONLINE_MODE_STATUS,
                bindingId, false, null, null, null) != null)
            lock (_online) _online.Remove(bindingId);
    }

    /// <summary>Запрос и ответ с той же командой; null — отказ (описание в логе), таймаут или обрыв.</summary>
    private async Task<HeroResponse?> RequestAsync(int command, CancellationToken ct, params object?[] fields)
    {
        // Continuations run off the receive loop that completes this. Run inline, caller code
        // would block reading of further frames.
        var tcs = new TaskCompletionSource<HeroResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _sendLock.WaitAsync(ct);
        try
        {
            // Set before sending, so a reply that arrives at once finds its slot.
            _pendingCommand = command;
            _pending = tcs;
            await SendAsync(command, fields, ct);
            // A timeout is caught below and gives null. Cancelling ct propagates to the caller.
            var response = await tcs.Task.WaitAsync(RequestTimeout, ct);
            if (response.IsSuccess) return response;
            _logger.LogWarning("[HeroSMS] Команда {Command} отклонена (код {Code}): {Description}",
                command, response.ResponseCode, response.Description);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("[HeroSMS] Команда {Command} не выполнена: {Error}", command, ex.Message);
        }
        finally
        {
            // Cleared while still holding the lock, so a late reply finds no slot and is logged as
            // unexpected.
            _pending = null;
            _sendLock.Release();
        }
        return null;
    }

    private async Task SendAsync(int command, object?[] fields, CancellationToken ct)
    {
        // This throws inside RequestAsync's try, so a missing socket ends as a logged null.
        var ws = _ws ?? throw new WebSocketException("Нет соединения");
        var w = new MsgPackWriter();
        w.WriteInt(command);
        foreach (var field in fields)
        {
            // Each CLR type maps to its own writer call, so pass every field as the exact type the
            // protocol needs (activationId as long, bindingId as ulong).
            switch (field)
            {
                case null: w.WriteNil(); break;
                case bool b: w.WriteBool(b); break;
                case int i: w.WriteInt(i); break;
                case long l: w.WriteLong(l); break;
                case ulong u: w.WriteULong(u); break;
                case string s: w.WriteNullableString(s); break;
                // Matches arrays, lists and dictionary key collections of ulong.
                case ICollection<ulong> ids:
                    w.WriteArrayHeader(ids.Count);
                    foreach (var id in ids) w.WriteULong(id);
                    break;
                // Thrown before anything is sent; RequestAsync logs it and returns null.
                default: throw new ArgumentException($"Тип поля {field.GetType()} не поддержан");
            }
        }
        await HeroFrames.SendAsync(ws, w, ct);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws)
    {
        var reason = "сервер закрыл соединение";
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                // No token is passed: the loop stops only on a Close frame, socket state change or
                // a receive error.
                var frame = await HeroFrames.ReceiveAsync(ws, CancellationToken.None);
                if (frame == null) break;
                // A bad message is logged and skipped, and reading continues.
                try
                {
                    Dispatch(HeroResponse.Parse(HeroProtocol.GzipDecompress(frame)));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[HeroSMS] Ошибка разбора сообщения");
                }
            }
        }
        catch (Exception ex)
        {
            reason = ex.Message;
        }

        // CloseSocketAsync nulls _ws before closing, so a deliberate close or reconnect logs
        // nothing here.
        if (ws != _ws) return; // закрыли сами
        _logger.LogWarning("[HeroSMS] Соединение потеряно: {Reason}", reason);
        // Fails the waiting request now instead of after the timeout.
        _pending?.TrySetException(new WebSocketException(reason));
    }

    private void Dispatch(HeroResponse message)
    {
        // Only pushes are recognised by command. Anything else completes the pending request if
        // the command matches, or is logged.
        switch (message.CommandOrdinal)
        {
            case HeroProtocol.CMD_ADD_ACTIVATION:
                var r = DataReader(message);
                // Read order is fixed by the protocol: bindingId, service, activationId.
                var bindingId = r.ReadULong();
                var service = r.ReadNullableString();
                var activationId = r.ReadLong();
                // Run off the receive loop, because the reply waits for _sendLock, which a request
                // may hold while waiting for a reply only this loop can read.
                _ = Task.Run(() => HandleOrderAsync(bindingId, service, activationId));
                break;
            case HeroProtocol.CMD_DATA_UPLOAD:
                // Pushes use "+" + bindingId as the phone: 5491112345678 → "+5491112345678".
                var earnings = ReadEarnings(DataReader(message), id => "+" + id);
                _logger.LogInformation("[HeroSMS] Начисления: {Count} SIM, ${Sum}", earnings.Count, earnings.Values.Sum());
                OnEarningsReceived?.Invoke(earnings);
                break;
            default:
                var pending = _pending;
                if (pending != null && message.CommandOrdinal == _pendingCommand)
                    pending.TrySetResult(message);
                else
                    _logger.LogDebug("[HeroSMS] Неожиданное сообщение: команда {Command}", message.CommandOrdinal);
                break;
        }
    }

    /// <summary>Заказ номера: решение аллокатора уходит серверу ответом CMD_ADD_ACTIVATION.</summary>
    private async Task HandleOrderAsync(ulong bindingId, string? service, long activationId)
    {
        var request = new NumberRequest
        {
            Platform = PlatformName,
            Phone = "+" + bindingId,
            Service = service,
            OrderId = activationId.ToString(CultureInfo.InvariantCulture),
        };
        _logger.LogInformation("[HeroSMS] Заказ {ActivationId}: {Phone} service={Service}",
            activationId, request.Phone, service);

        NumberResponse result;
        try
        {
            // Only one result counts: invoking a multicast Func returns the last handler's task.
            result = OnNumberRequested != null
                ? await OnNumberRequested(request)
                : new NumberResponse { Accepted = false, RejectReason = "No handler" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[HeroSMS] Ошибка обработки заказа {ActivationId}", activationId);
            // The server is still answered, with a rejection carrying the exception message.
            result = new NumberResponse { Accepted = false, RejectReason = ex.Message };
        }

        // ClientWebSocket allows one send at a time, and this lock keeps this reply out of a
        // request's frame. No _pending is set, since the server does not answer
        // CMD_ADD_ACTIVATION.
        await _sendLock.WaitAsync();
        try
        {
            await SendAsync(HeroProtocol.CMD_ADD_ACTIVATION, [activationId, result.Accepted, result.RejectReason], default);
            _logger.LogInformation("[HeroSMS] Заказ {ActivationId}: accepted={Accepted} {Reason}",
                activationId, result.Accepted, result.RejectReason);
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[HeroSMS] Ответ на заказ {ActivationId} не отправлен: {Error}", activationId, ex.Message);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task CloseSocketAsync()
    {
        var ws = _ws;
        // Nulled before closing, so ReceiveLoopAsync treats the socket as foreign and stays
        // silent. _online is also emptied, so numbers must be published again after a reconnect.
        _ws = null;
        _session = null;
        lock (_online) _online.Clear();
        if (ws == null) return;
        try
        {
            // The close handshake is capped at 5 s; the socket is disposed either way.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token);
        }
        catch { /* при отключении — не критично */ }
        ws.Dispose();
    }

    private static Dictionary<string, decimal> ReadEarnings(MsgPackReader r, Func<ulong, string?> phoneOf)
    {
        var earnings = new Dictionary<string, decimal>();
        var count = r.ReadMapHeader();
        for (var i = 0; i < count; i++)
        {
            // The amount is read even for unknown ids, to keep the reader aligned with the next
            // pair.
            var phone = phoneOf(r.ReadULong());
            var amount = ParseAmount(r.ReadString());
            // A repeated phone keeps the last amount.
            if (phone != null) earnings[phone] = amount;
        }
        return earnings;
    }

    private static MsgPackReader DataReader(HeroResponse response) => new(response.RawData, response.DataOffset);

    private static decimal ParseAmount(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);

    /// <summary>
    /// "+5491112345678" → 5491112345678. Empty, non-digit or out-of-range values give null.
    /// </summary>
    private static ulong? BindingId(string phone) => ulong.TryParse(phone.TrimStart('+'), out var id) ? id : null;

    #endregion
}
