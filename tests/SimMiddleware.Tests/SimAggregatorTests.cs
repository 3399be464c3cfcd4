/*
 * Tests SimAggregatorConnector against two in-process HTTP servers, one standing in for the local
 * modem API and one for the cloud. Every request is recorded as "path body" and gets the same JSON
 * reply. The tests check which numbers get published, how the carrier and country are normalised,
 * and how cloud earnings are keyed.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SimMiddleware.Core.Platforms;
using SimMiddleware.Platforms.SimAggregator;

namespace SimMiddleware.Tests;

/// <summary>Правила SimAggregatorConnector: какие номера публикуются, оператор, earnings из облака.</summary>
public class SimAggregatorTests
{
    /// <summary>
    /// Fixed reply for every request. The numberMap keys appear both with and without '+', and one
    /// entry has zero earnings, which exercises key normalisation and the filter on positive
    /// earnings.
    /// </summary>
    private const string Answer = """
        {"supplier":{"numericId":1},"numberMap":{"595981000001":{"earnings":2.5},
         "+595981000003":{"earnings":1},"595981000002":{"earnings":0}}}
        """;

    /// <summary>
    /// Only the first entry is valid for publishing. The second has no ICCID and the third has
    /// fewer than 11 digits.
    /// </summary>
    private static readonly NumberInfo[] Numbers =
    {
        new() { Phone = "+595981000001", Iccid = "8959501", Operator = "Tigo PY Con MRI", Country = "PY", ComPort = "COM3" },
        new() { Phone = "+595981000002", Operator = "Tigo" },  // без ICCID
        new() { Phone = "+5959810000", Iccid = "8959503" },    // меньше 11 цифр
    };

    [Fact]
    public async Task LocalPublish_SendsOnlyValidNumbers_SmsToCloudKeepsTheirCountry()
    {
        using var local = new Server();
        using var cloud = new Server();
        var sa = Connector(baseUrl: local.Url, cloudUrl: cloud.Url);
        await sa.ConnectAsync();
        await sa.PublishNumbersAsync(Numbers);
        // The local push sends each number as digits without '+' followed by its ICCID, joined by
        // a space. The two invalid entries are dropped.
        Assert.Equal("/api/v1/modems/numbers/push {\"numbers\":[\"595981000001 8959501\"]}", local.Requests.Last());

        await sa.SendSmsAsync("+595981000001", "WA", "code", DateTimeOffset.UtcNow);
        // The country "PY" from the published NumberInfo is sent to the cloud in lower case.
        Assert.Contains("\"country\":\"py\"", cloud.Requests.Last());
    }

    [Fact]
    public async Task CloudPublish_NormalizesCarrierAndSetsPoolChannelPerPort()
    {
        using var cloud = new Server();
        // An empty local base URL means only the cloud server receives requests. The first request
        // it records is /api/suppliers/info.
        var sa = Connector(baseUrl: "", cloudUrl: cloud.Url);
        await sa.ConnectAsync();
        await sa.PublishNumbersAsync(Numbers);
        // "Tigo PY Con MRI" is reduced to the carrier "tigo". The phone is sent as a JSON number
        // without '+', and the pool entry carries the device token, channel 1 and the COM port.
        Assert.Collection(cloud.Requests,
            r => Assert.StartsWith("/api/suppliers/info", r),
            r => Assert.Contains("/api/numbers/push {\"phone\":595981000001,\"imsi\":null,\"iccid\":\"8959501\",\"country\":\"py\",\"carrier\":\"tigo\"}", r),
            r => Assert.Contains("\"carrier\":\"tigo\",\"iccid\":\"8959501\"}],\"deviceToken\":\"dev\",\"channel\":1,\"comPort\":\"COM3\"", r));
    }

    [Fact]
    public async Task CloudEarnings_KeyedWithPlusAndOnlyPositive()
    {
        using var cloud = new Server();
        var sa = Connector(baseUrl: "", cloudUrl: cloud.Url);
        await sa.ConnectAsync();
        var earnings = await sa.GetCloudEarningsAsync();
        // Every key gains a '+' and the zero-earnings entry is left out.
        Assert.Equal(new Dictionary<string, decimal> { ["+595981000001"] = 2.5m, ["+595981000003"] = 1m }, earnings);
    }

    private static SimAggregatorConnector Connector(string baseUrl, string cloudUrl) => new(new HttpClient(),
        Options.Create(new SimAggregatorConfig { JwtToken = "jwt", DeviceToken = "dev", BaseUrl = baseUrl, CloudUrl = cloudUrl }),
        NullLogger<SimAggregatorConnector>.Instance);

    /// <summary>HTTP-сервер на 127.0.0.1: записывает "путь тело" каждого запроса и отвечает Answer.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<string> Requests { get; } = new();
        public string Url { get; }

        public Server()
        {
            // Binding a TcpListener to port 0 gets a free port from the OS. The port is released
            // again so HttpListener can take it.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The background loop serves requests for as long as the listener is open. Once
            // Dispose closes it, the pending GetContextAsync fails and the task ends.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var ctx = await _listener.GetContextAsync();
                    var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                    // The lock guards the list against appends from this loop while the test
                    // thread reads it.
                    lock (Requests) Requests.Add(ctx.Request.Url!.AbsolutePath + " " + body);
                    await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(Answer));
                    ctx.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();
    }
}
