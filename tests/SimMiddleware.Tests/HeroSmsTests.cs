/*
 * Tests of the HeroSMS connector. Writer–reader round trips cover MessagePack encoding boundaries.
 * Other tests cover parsing an auth response into a session with a SIM catalog, longest-prefix
 * ICCID lookup, and a connector pointed at a closed port. A full run goes against the HeroSmsStub
 * process, whose /control/ HTTP API exposes its state and pushes orders.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SimMiddleware.Core.Platforms;
using SimMiddleware.Platforms.HeroSms;

namespace SimMiddleware.Tests;

public class HeroSmsTests
{
    [Fact]
    public void WriterAndReader_RoundTripProtocolTypes()
    {
        // Values sit on both sides of the MessagePack integer encodings: positive fixint up to
        // 127, uint8 up to 255, uint16 up to 65535, negative fixint down to -32, int8 down to -128
        // and int16 down to -32768.
        int[] ints = [0, 127, 128, 255, 256, 65535, 65536, int.MaxValue, -1, -32, -33, -128, -129, -32768, -32769, int.MinValue];
        long[] longs = [long.MinValue, long.MaxValue, int.MaxValue + 1L, int.MinValue - 1L];
        ulong[] ulongs = [0, long.MaxValue, ulong.MaxValue];
        // String lengths cross the fixstr (31), str8 (255) and str16 (65535) limits; "Код" is six
        // UTF-8 bytes, not three.
        string[] strings = ["", "Код", new('a', 31), new('a', 32), new('a', 256), new('a', 65536)];

        var w = new MsgPackWriter();
        foreach (var v in ints) w.WriteInt(v);
        foreach (var v in longs) w.WriteLong(v);
        foreach (var v in ulongs) w.WriteULong(v);
        foreach (var v in strings) w.WriteNullableString(v);
        w.WriteNil();
        w.WriteBool(true);
        w.WriteBool(false);
        // 15 fits a fixarray header, 16 needs array16 and 70000 needs array32.
        w.WriteArrayHeader(15);
        w.WriteArrayHeader(16);
        w.WriteArrayHeader(70000);
        w.WriteMapHeader(2);

        // Values are read back in exactly the order they were written; HasMore false at the end
        // proves no stray bytes were produced.
        var r = new MsgPackReader(w.ToArray());
        Assert.Equal(ints, ints.Select(_ => r.ReadInt()));
        Assert.Equal(longs, longs.Select(_ => r.ReadLong()));
        Assert.Equal(ulongs, ulongs.Select(_ => r.ReadULong()));
        Assert.Equal(strings, strings.Select(_ => r.ReadString()));
        Assert.True(r.TryReadNil());
        Assert.True(r.ReadBool());
        Assert.False(r.ReadBool());
        Assert.Equal([15, 16, 70000], new[] { r.ReadArrayHeader(), r.ReadArrayHeader(), r.ReadArrayHeader() });
        Assert.Equal(2, r.ReadMapHeader());
        Assert.False(r.HasMore);
    }

    [Fact]
    public void ParseAuthSession_ReadsDeviceAndCatalogWrittenByWriter()
    {
        var w = new MsgPackWriter();
        // Fields are written in the order ParseAuthSession reads them; only 42 and "token" are
        // checked, as DeviceId and DeviceToken.
        w.WriteInt(HeroProtocol.CMD_AUTH);
        w.WriteInt(0);
        w.WriteNil();
        w.WriteInt(3);
        w.WriteInt(42);
        w.WriteInt(7);
        w.WriteNullableString("token");
        // Map of two catalog entries keyed by ICCID prefix, each value laid out by WriteEntry.
        w.WriteMapHeader(2);
        WriteEntry(w, "895401", 7, "Claro", 54, "Argentina");
        WriteEntry(w, "8970199", 1, "MTS", 7, "Russia");

        var session = HeroResponse.Parse(w.ToArray()).ParseAuthSession();

        Assert.NotNull(session);
        Assert.Equal(42, session.DeviceId);
        Assert.Equal("token", session.DeviceToken);
        var claro = session.SimCatalog["895401"];
        Assert.Equal((54, "Argentina", 7, "Claro"), (claro.CountryId, claro.Country, claro.OperatorId, claro.Operator));
        Assert.Equal(1, session.SimCatalog["8970199"].OperatorId);
    }

    [Fact]
    public void FindByIccid_PicksLongestPrefix()
    {
        var session = new HeroAuthSession();
        session.SimCatalog["8954"] = new HeroSimCatalogEntry { IccidPrefix = "8954" };
        session.SimCatalog["895401"] = new HeroSimCatalogEntry { IccidPrefix = "895401" };

        // "8954010…" matches both prefixes and the six-digit one wins; "895499…" matches only
        // "8954"; "8970…" matches neither and yields null.
        Assert.Equal("895401", session.FindByIccid("8954010000000000001")?.IccidPrefix);
        Assert.Equal("8954", session.FindByIccid("8954990000000000001")?.IccidPrefix);
        Assert.Null(session.FindByIccid("8970000000000000001"));
    }

    [Fact]
    public async Task ConnectAsync_ClosedPort_StaysDisconnected()
    {
        // Binding port 0 takes a free port, and stopping right away leaves nothing listening on
        // it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var config = new HeroSmsConfig { ApiKey = "k", Login = "l", Password = "p", BaseUrl = $"http://127.0.0.1:{port}" };
        var connector = new HeroSmsConnector(new FixedMonitor(config), NullLogger<HeroSmsConnector>.Instance);

        await connector.ConnectAsync();

        Assert.False(connector.IsConnected);
        Assert.False((await connector.HealthCheckAsync()).IsHealthy);
        // A disconnected connector returns an empty earnings result; the request is keyed by the
        // phone digits as a long.
        Assert.Empty(await connector.RequestPerSimEarningsAsync(new() { [5491122334455] = "+5491122334455" }));
    }

    [Fact]
    public async Task Connector_AgainstStandIn_PublishesCatalogSims_AnswersPushedOrder_SendsSms()
    {
        var port = ApiFactory.FreePort();
        // заглушка собирается вместе с тестами (ProjectReference без сборки в выход)
        var standInDll = Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "SimMiddleware.Tests"),
            Path.Combine("stubs", "herosms")), "HeroSmsStub.dll");
        using var standIn = ApiFactory.StartStandIn("dotnet", [standInDll, $"--Port={port}",
            "--Login=user@example.com", "--Password=hero-pass", "--ApiKey=hero-key"], port);
        try
        {
            var connector = new HeroSmsConnector(new FixedMonitor(new HeroSmsConfig
            {
                Login = "user@example.com", Password = "hero-pass", ApiKey = "hero-key", BaseUrl = $"http://127.0.0.1:{port}"
            }), NullLogger<HeroSmsConnector>.Instance);
            var requests = new List<NumberRequest>();
            connector.OnNumberRequested += request =>
            {
                requests.Add(request);
                // Every pushed order is refused with a fixed reason, so the test can check that
                // the reason reaches the stub.
                return Task.FromResult(new NumberResponse { Accepted = false, RejectReason = "cooldown tg" });
            };
            await connector.ConnectAsync();
            Assert.True(connector.IsConnected);

            await connector.PublishNumbersAsync([
                new NumberInfo { Phone = "+5491134567890", Iccid = "8954010123456789012" },
                new NumberInfo { Phone = "+79001112233", Iccid = "8999000000000000001" }]);
            using var control = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/control/") };
            var state = await control.GetFromJsonAsync<JsonElement>("state");
            // Only the SIM whose ICCID matches the stub's catalog goes online, and the stub keys
            // it by digits without "+".
            Assert.Equal(["5491134567890"], state.GetProperty("online").EnumerateObject().Select(p => p.Name));

            // The order is pushed through the control API; the wait ends once the stub has
            // recorded a reason, meaning the connector has answered.
            await control.PostAsync("order?binding=5491134567890&service=tg&activation=777", null);
            var order = (await ApiFactory.WaitForAsync(() => control.GetFromJsonAsync<JsonElement>("state"), s => s.GetProperty("orders")
                .TryGetProperty("777", out var o) && o.GetProperty("reason").ValueKind != JsonValueKind.Null)).GetProperty("orders").GetProperty("777");
            // The handler sees the phone with "+" restored, plus the service and the activation id
            // as OrderId.
            Assert.Equal(("+5491134567890", "tg", "777"), (requests[0].Phone, requests[0].Service, requests[0].OrderId));
            Assert.Equal((false, "cooldown tg"), (order.GetProperty("accepted").GetBoolean(), order.GetProperty("reason").GetString()));

            await connector.SendSmsAsync("+5491134567890", "Telegram", "Code 12345", DateTimeOffset.UtcNow);
            var sms = Assert.Single((await control.GetFromJsonAsync<JsonElement>("state")).GetProperty("sms").EnumerateArray());
            Assert.Equal(("Telegram", "Code 12345"), (sms.GetProperty("sender").GetString(), sms.GetProperty("text").GetString()));
        }
        finally
        {
            // Disposing a Process object does not end the process, so it is killed explicitly.
            standIn.Kill();
        }
    }

    /// <summary>
    /// Writes a catalog entry in parser field order: prefix, three nils, operator id, operator
    /// name, country id, country name, a nil, then true.
    /// </summary>
    private static void WriteEntry(MsgPackWriter w, string prefix, int operatorId, string op, int countryId, string country)
    {
        w.WriteNullableString(prefix);
        w.WriteNil();
        w.WriteNil();
        w.WriteNil();
        w.WriteInt(operatorId);
        w.WriteNullableString(op);
        w.WriteInt(countryId);
        w.WriteNullableString(country);
        w.WriteNil();
        w.WriteBool(true);
    }

    /// <summary>
    /// Fixed options monitor: it always returns the given config, and OnChange registers nothing.
    /// </summary>
    private sealed class FixedMonitor(HeroSmsConfig value) : IOptionsMonitor<HeroSmsConfig>
    {
        public HeroSmsConfig CurrentValue => value;
        public HeroSmsConfig Get(string? name) => value;
        public IDisposable? OnChange(Action<HeroSmsConfig, string?> listener) => null;
    }
}
