// Stand-in for the HeroSMS server: binary protocol over a WebSocket (layout in HeroSmsConnector.cs) plus HTTP /control/ calls.
using System.Globalization;
using System.Net.WebSockets;
using SimMiddleware.Platforms.HeroSms;
using static SimMiddleware.Platforms.HeroSms.HeroProtocol;

// Параметры: --Port=8095 --Login=... --Password=... --ApiKey=... [--Catalog=префикс:countryId:страна:operatorId:оператор,...]
// или переменные окружения HEROSMS_PORT, HEROSMS_LOGIN, HEROSMS_PASSWORD, HEROSMS_APIKEY, HEROSMS_CATALOG.
var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("HEROSMS_");
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var cfg = builder.Configuration;
string Required(string key) => cfg[key] ?? throw new InvalidOperationException($"Не задан {key}: --{key}=... или HEROSMS_{key.ToUpperInvariant()}");
var login = Required("Login");
var passwordHash = Md5Hash(Required("Password"));
var apiKey = Required("ApiKey");
var catalog = (cfg["Catalog"] ?? "895401:54:Argentina:7:Claro,895407:54:Argentina:9:Movistar,8970199:7:Russia:1:MTS")
    .Split(',', StringSplitOptions.RemoveEmptyEntries)
    .Select(e => e.Split(':'))
    .ToList();
builder.WebHost.UseUrls($"http://127.0.0.1:{cfg["Port"] ?? "8095"}");

var app = builder.Build();
app.UseWebSockets();

var sync = new object();
var sendLock = new SemaphoreSlim(1, 1);
WebSocket? client = null;                  // авторизованное устройство
var deviceId = 0;
var online = new Dictionary<ulong, OnlineSim>();
var sms = new List<ReceivedSms>();
var earnings = new Dictionary<ulong, decimal>();
var orders = new Dictionary<long, Order>();

MsgPackWriter Header(int command, int code = 0, string? description = null)
{
    var w = new MsgPackWriter();
    w.WriteInt(command);
    w.WriteInt(code);
    w.WriteNullableString(description);
    w.WriteInt(0); // rulesId
    return w;
}

async Task SendAsync(WebSocket ws, MsgPackWriter w)
{
    await sendLock.WaitAsync();
    try { await HeroFrames.SendAsync(ws, w, default); }
    finally { sendLock.Release(); }
}

MsgPackWriter Auth(WebSocket ws, MsgPackReader r)
{
    if (r.ReadString() != login || r.ReadString() != passwordHash || r.ReadString() != apiKey)
        return Header(CMD_AUTH, 1, "Неверный логин, пароль или API ключ");
    lock (sync) { client = ws; deviceId++; }
    var w = Header(CMD_AUTH);
    w.WriteInt(deviceId);
    w.WriteInt(1); // partnerId
    w.WriteNullableString(Guid.NewGuid().ToString("N"));
    w.WriteMapHeader(catalog.Count);
    foreach (var e in catalog)
    {
        w.WriteNullableString(e[0]);
        w.WriteNil(); w.WriteNil(); w.WriteNil(); // служебные поля, коннектор их пропускает
        w.WriteInt(int.Parse(e[3]));
        w.WriteNullableString(e[4]);
        w.WriteInt(int.Parse(e[1]));
        w.WriteNullableString(e[2]);
        w.WriteNil(); // balanceUssd
        w.WriteBool(true);
    }
    return w;
}

MsgPackWriter SetOnline(int command, MsgPackReader r)
{
    var mode = r.ReadInt();
    var w = Header(command);
    lock (sync)
    {
        switch (mode)
        {
            case SIM_ONLINE_MODE_STATUS:
                var binding = r.ReadULong();
                if (r.ReadBool())
                    online[binding] = new OnlineSim(r.ReadString(), r.ReadInt(), r.ReadInt(), command == CMD_SET_SIM_ONLINE_GOIP);
                else
                    online.Remove(binding);
                return w;
            case SIM_ONLINE_MODE_SMS:
                var to = r.ReadULong();
                if (!online.ContainsKey(to)) return Header(command, 3, $"SIM {to} не онлайн");
                sms.Add(new ReceivedSms(to, r.ReadString(), r.ReadString(), DateTimeOffset.FromUnixTimeSeconds(r.ReadLong())));
                return w;
            case SIM_ONLINE_MODE_KEEPALIVE:
                return w;
            case SIM_ONLINE_MODE_EARNINGS:
                var ids = Enumerable.Range(0, r.ReadArrayHeader()).Select(_ => r.ReadULong())
                    .Where(earnings.ContainsKey).ToList();
                w.WriteMapHeader(ids.Count);
                foreach (var id in ids)
                {
                    w.WriteULong(id);
                    w.WriteNullableString(earnings[id].ToString(CultureInfo.InvariantCulture));
                }
                return w;
            default:
                return Header(command, 4, $"Неизвестный режим {mode}");
        }
    }
}

MsgPackWriter? Handle(WebSocket ws, int command, MsgPackReader r)
{
    if (command == CMD_AUTH) return Auth(ws, r);
    if (client != ws) return Header(command, 2, "Не авторизован");
    switch (command)
    {
        case CMD_SET_SIM_ONLINE or CMD_SET_SIM_ONLINE_GOIP:
            return SetOnline(command, r);
        case CMD_SESSION_SYNC:
            var w = Header(command);
            lock (sync) w.WriteNullableString(earnings.Values.Sum().ToString(CultureInfo.InvariantCulture));
            return w;
        case CMD_ADD_ACTIVATION: // ответ устройства на заказ
            var activation = r.ReadLong();
            lock (sync)
                if (orders.TryGetValue(activation, out var order))
                    orders[activation] = order with { Accepted = r.ReadBool(), Reason = r.ReadNullableString() };
            return null;
        default:
            return Header(command, 5, $"Неизвестная команда {command}");
    }
}

app.Use(async (ctx, next) =>
{
    if (!ctx.WebSockets.IsWebSocketRequest) { await next(); return; }
    using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
    app.Logger.LogInformation("Устройство подключено, User-Agent: {UserAgent}", ctx.Request.Headers.UserAgent.ToString());
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var frame = await HeroFrames.ReceiveAsync(ws, stop.Token);
            if (frame == null)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, default);
                break;
            }
            var r = new MsgPackReader(GzipDecompress(frame));
            var command = r.ReadInt();
            app.Logger.LogInformation("Команда {Command}", command);
            if (Handle(ws, command, r) is { } reply) await SendAsync(ws, reply);
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
    {
        app.Logger.LogWarning("Соединение оборвано: {Error}", ex.Message);
    }
    lock (sync)
        if (client == ws) { client = null; online.Clear(); } // устройство ушло — его SIM офлайн
    app.Logger.LogInformation("Устройство отключено");
});

app.MapPost("/control/order", async (ulong binding, string service, long activation) =>
{
    WebSocket? ws;
    lock (sync)
    {
        ws = client;
        if (ws == null || !online.ContainsKey(binding)) return Results.Conflict(new { error = $"SIM {binding} не онлайн" });
        orders[activation] = new Order(binding, service, null, null);
    }
    var w = Header(CMD_ADD_ACTIVATION);
    w.WriteULong(binding);
    w.WriteNullableString(service);
    w.WriteLong(activation);
    await SendAsync(ws, w);
    return Results.Ok(new { pushed = activation });
});

app.MapPost("/control/earnings", async (ulong binding, decimal amount) =>
{
    WebSocket? ws;
    decimal total;
    lock (sync)
    {
        total = earnings[binding] = earnings.GetValueOrDefault(binding) + amount;
        ws = client;
    }
    if (ws != null)
    {
        var w = Header(CMD_DATA_UPLOAD);
        w.WriteMapHeader(1);
        w.WriteULong(binding);
        w.WriteNullableString(total.ToString(CultureInfo.InvariantCulture));
        await SendAsync(ws, w);
    }
    return Results.Ok(new { binding, total, pushed = ws != null });
});

app.MapGet("/control/state", () =>
{
    lock (sync)
        return Results.Ok(new { connected = client != null, deviceId, online, sms, earnings, orders });
});

app.Run();

record OnlineSim(string Iccid, int CountryId, int OperatorId, bool Goip);
record ReceivedSms(ulong Binding, string Sender, string Text, DateTimeOffset ReceivedAt);
record Order(ulong Binding, string Service, bool? Accepted, string? Reason);
