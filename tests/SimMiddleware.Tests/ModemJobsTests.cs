using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SimMiddleware.Api.Services;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Modems;
using StackExchange.Redis;
using static SimMiddleware.Tests.ApiFactory;

namespace SimMiddleware.Tests;

/// <summary>Модемы: воркер (SIM-карты, Redis, входящие SMS) и детекция номера — с модемами stubs/modem на парах socat.</summary>
public class ModemJobsTests : IClassFixture<ModemJobsTests.ModemFactory>
{
    /// <summary>Программа с модемами-заглушками: modem1 знает свой номер (CNUM), modem2 — только через USSD,
    /// modem3 не отвечает на USSD (номер — только ответом на SMS-запрос).</summary>
    public class ModemFactory : BackgroundJobsTests.FakePlatformFactory
    {
        /// <summary>
        /// Holds the pty links for this fixture; it is removed on Dispose.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("simmiddleware-modems").FullName;
        private readonly List<Process> _processes = new();

        public ModemFactory()
        {
            StartModem("modem1", "722310123456789", "8954010123456789012", "+5491123456789", "Claro AR", "1");
            StartModem("modem2", "744040987654321", "8959504098765432109", "+595981123456", "Tigo PY", "0");
            StartModem("modem3", "722070111222333", "8954070111222333444", "+5491134567890", "Movistar AR", "0", ussd: "0");
        }

        public Dictionary<string, string> Control { get; } = new();

        public string PortPath(string name) => Path.Combine(_dir, name);

        private void StartModem(string name, string imsi, string iccid, string number, string op, string known, string ussd = "1")
        {
            var link = PortPath(name);
            // socat joins two ptys: the app opens the link path and the script opens link +
            // ".dev".
            _processes.Add(Process.Start("socat", $"pty,raw,echo=0,link={link} pty,raw,echo=0,link={link}.dev"));
            // Waits up to 50 × 100 ms = 5 s for socat to create the ".dev" link before starting
            // the script.
            for (var i = 0; i < 50 && !File.Exists(link + ".dev"); i++) Thread.Sleep(100);

            var port = FreePort();
            _processes.Add(StartStandIn("python3", [RepoPath("stubs/modem/modem.py"),
                "--device", link + ".dev", "--control-port", port.ToString(), "--imei", "35693803564380" + name[^1],
                "--imsi", imsi, "--iccid", iccid, "--number", number, "--operator", op, "--cnum", known, "--phonebook", known,
                "--ussd", ussd], port));
            // POST to this URL injects an SMS into the modem; GET returns the modem's stored
            // messages, "{}" when there are none.
            Control[name] = $"http://127.0.0.1:{port}/sms";
        }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // The app gets the three link paths as its modem ports, in order.
            builder.UseSetting("Modems:Ports:0", PortPath("modem1"));
            builder.UseSetting("Modems:Ports:1", PortPath("modem2"));
            builder.UseSetting("Modems:Ports:2", PortPath("modem3"));
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            // The host is disposed first, so the app stops using the ports before socat and the
            // scripts are killed.
            _processes.ForEach(p => p.Kill());
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true); // Dispose зовётся и из DisposeAsync
        }
    }

    private readonly ModemFactory _factory;
    private readonly HttpClient _client;

    public ModemJobsTests(ModemFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task Worker_SavesSimCards_StatusToRedis_IncomingSmsSavedRoutedAndDeleted()
    {
        // Polls until the worker has saved a card for each of the three modems.
        var sims = await WaitForAsync(() => _client.GetFromJsonAsync<List<SimCard>>("/api/numbers")!, s => s!.Count == 3);
        var sim1 = sims!.Single(s => s.ComPort == _factory.PortPath("modem1"));
        Assert.Equal(("356938035643801", "722310123456789", "8954010123456789012", "+5491123456789", "Claro AR", "AR", -73, NumberState.Fresh),
            (sim1.Imei, sim1.Imsi, sim1.Iccid, sim1.Phone, sim1.Operator, sim1.Country, sim1.SignalDbm, sim1.State));
        var sim2 = sims!.Single(s => s.ComPort == _factory.PortPath("modem2"));
        // modem2 has no CNUM or phonebook entry, so its number stays unknown and the card is
        // Inactive.
        Assert.Equal((null, "PY", NumberState.Inactive), (sim2.Phone, sim2.Country, sim2.State));

        using var redis = await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379");
        // The status key is "modem:status:" plus the port path, and its value includes the IMSI.
        Assert.Contains("722310123456789", (string?)await redis.GetDatabase().StringGetAsync("modem:status:" + sim1.ComPort));

        using var device = new HttpClient();
        await device.PostAsync(_factory.Control["modem1"], new FormUrlEncodedContent(
            new Dictionary<string, string> { ["sender"] = "WhatsApp", ["text"] = "Ваш код 123-456" }));
        // The query passes digits without "+"; the wait ends once the saved SMS has a Platform
        // set, meaning it was routed.
        var sms = await WaitForAsync(() => _client.GetFromJsonAsync<List<SmsMessage>>("/api/sms?phone=5491123456789")!,
            list => list!.Any(s => s.Platform != null));
        var saved = Assert.Single(sms!);
        Assert.Equal(("WhatsApp", "Ваш код 123-456", "fake", SmsStatus.Routed), (saved.Sender, saved.Message, saved.Platform, saved.Status));
        Assert.Contains("+5491123456789:Ваш код 123-456", _factory.Platform.Sms);
        // An empty store on the modem shows the app deleted the SMS after saving it.
        Assert.Equal("{}", await WaitForAsync(() => device.GetStringAsync(_factory.Control["modem1"]), body => body == "{}"));
    }

    [Fact]
    public async Task Detection_FindsByUssdTheNumberOfAModemWithoutOne()
    {
        var manager = _factory.Services.GetRequiredService<ModemManager>();
        var modem2 = await WaitForAsync(() => Task.FromResult(manager.GetModem(_factory.PortPath("modem2"))), m => m?.Info != null);
        var detection = _factory.Services.GetServices<IHostedService>().OfType<PhoneDetectionService>().Single();

        // The private pipeline is run once on modem2, which has only USSD to find its number.
        var pipeline = typeof(PhoneDetectionService).GetMethod("RunFullPipelineAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.Equal("+595981123456", await (Task<string?>)pipeline.Invoke(detection, [modem2])!);
    }

    [Fact]
    public async Task Detection_UssdUnanswered_OneFailPerRequest_SmsRequestHandsOtherSmsToWorker()
    {
        var manager = _factory.Services.GetRequiredService<ModemManager>();
        var modem = (await WaitForAsync(() => Task.FromResult(manager.GetModem(_factory.PortPath("modem3"))), m => m?.Info != null))!;
        var (imsi, op) = (modem.Info!.Imsi!, modem.Info.Operator);

        // две попытки основного кода без ответа — один провал USSD-запроса, SMS-запрос ещё не положен
        Assert.Null(await modem.RequestPhoneViaUssdAsync(imsi, op, 2, 0));
        Assert.Equal(1, modem.UssdFailCount);

        using var device = new HttpClient();
        // The SMS request starts without being awaited, so the bank SMS can arrive while it waits;
        // it still resolves to the modem's number, and the bank SMS reaches the worker and is
        // saved and routed.
        var request = modem.RequestPhoneViaSmsAsync(imsi, op, 30);
        await device.PostAsync(_factory.Control["modem3"], new FormUrlEncodedContent(
            new Dictionary<string, string> { ["sender"] = "Banco", ["text"] = "Saldo 100" }));
        Assert.Equal("+5491134567890", await request);

        var sms = await WaitForAsync(() => _client.GetFromJsonAsync<List<SmsMessage>>("/api/sms?phone=5491134567890")!,
            list => list!.Any(s => s.Platform != null));
        Assert.Equal(("Banco", "fake"), (Assert.Single(sms!).Sender, sms![0].Platform));
        Assert.Equal("{}", await WaitForAsync(() => device.GetStringAsync(_factory.Control["modem3"]), body => body == "{}"));
    }
}
