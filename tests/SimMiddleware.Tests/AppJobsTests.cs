/*
 * Integration tests that run the API in a test host, with a local HttpListener acting as the
 * update server, and check three things. The first is the platform status, connect and config
 * endpoints. The second is the version check against that listener. The third is that the
 * dashboard SignalR hub sends update progress only to clients that have joined the dashboard. The
 * class fixture is shared by all three tests, so the listener starts once when the factory is
 * built and is closed when the factory is disposed.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using SimMiddleware.Api.Controllers;
using SimMiddleware.Api.Hubs;

namespace SimMiddleware.Tests;

/// <summary>Платформы (статус, подключение, конфиг), версия приложения, хаб дашборда.</summary>
public class AppJobsTests : IClassFixture<AppJobsTests.UpdateServerFactory>
{
    /// <summary>Программа с сервером обновлений на 127.0.0.1 (version.txt = 99.0.0).</summary>
    public class UpdateServerFactory : ApiFactory
    {
        /// <summary>
        /// The listener lives exactly as long as the factory, and Dispose closes it.
        /// </summary>
        private readonly HttpListener _updateServer = new();

        public UpdateServerFactory()
        {
            // The URL must be known in the constructor because ConfigureWebHost reads UpdateUrl
            // later, when the host is first built.
            UpdateUrl = $"http://127.0.0.1:{FreePort()}";
            _updateServer.Prefixes.Add(UpdateUrl + "/");
            _updateServer.Start();
            // Background loop that answers requests one at a time for as long as the listener
            // reports it is listening.
            _ = Task.Run(async () =>
            {
                while (_updateServer.IsListening)
                {
                    var ctx = await _updateServer.GetContextAsync();
                    // Only /version.txt gets a body ("99.0.0\n"); any other path gets an empty
                    // body, which the next line turns into a 404.
                    var body = ctx.Request.Url!.AbsolutePath == "/version.txt" ? "99.0.0\n"u8.ToArray() : [];
                    ctx.Response.StatusCode = body.Length > 0 ? 200 : 404;
                    await ctx.Response.OutputStream.WriteAsync(body);
                    ctx.Response.Close();
                }
            });
        }

        public string UpdateUrl { get; }

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            // Points the app's Update:Url setting at the listener, so the version endpoint asks it
            // for version.txt.
            builder.UseSetting("Update:Url", UpdateUrl);
        }

        protected override void Dispose(bool disposing)
        {
            // The listener is closed before base disposal, which ends the serving loop.
            _updateServer.Close();
            base.Dispose(disposing);
        }
    }

    private readonly UpdateServerFactory _factory;
    private readonly HttpClient _client;

    public AppJobsTests(UpdateServerFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    [Fact]
    public async Task Platforms_StatusConnectWithoutConfigAndMaskedConfig()
    {
        // A freshly started app lists exactly herosms, onlinesim and simaggregator, and none of
        // them is connected or has a config yet.
        var status = (await _client.GetFromJsonAsync<List<PlatformStatusDto>>("/api/platforms"))!;
        Assert.Equal(["herosms", "onlinesim", "simaggregator"], status.Select(p => p.Name).Order());
        Assert.All(status, p => Assert.False(p.IsConnected || p.HasConfig));

        // Connecting a known platform that has no ApiKey still returns a result body, with Success
        // false and the reason in Message; an unknown platform name gives 404 instead.
        var connect = (await (await _client.PostAsync("/api/platforms/onlinesim/connect", null)).Content.ReadFromJsonAsync<ConnectResultDto>())!;
        Assert.False(connect.Success);
        Assert.Contains("ApiKey not configured", connect.Message);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsync("/api/platforms/nope/connect", null)).StatusCode);

        // Saving a config writes appsettings.local.json into the working directory; the finally
        // block deletes it so later tests in the shared fixture start with no saved config.
        try
        {
            var save = await _client.PostAsJsonAsync("/api/platforms/herosms/config", new Dictionary<string, string> { ["Login"] = "me", ["Password"] = "secret", ["ApiKey"] = "hero-key" });
            Assert.Contains("Click Connect", await save.Content.ReadAsStringAsync());
            var config = (await _client.GetFromJsonAsync<PlatformConfigDto>("/api/platforms/herosms/config"))!;
            // On read, the Password and ApiKey values come back as "***" while Login is returned
            // as saved; the next line shows that the file itself still holds the real password.
            Assert.Equal(("me", "***", "***"), (config.Settings["Login"], config.Settings["Password"], config.Settings["ApiKey"]));
            Assert.Contains("\"secret\"", File.ReadAllText("appsettings.local.json"));
        }
        finally
        {
            File.Delete("appsettings.local.json");
        }
    }

    [Fact]
    public async Task App_VersionCheckAgainstUpdateServer()
    {
        // The listener serves 99.0.0, and the endpoint reports that as remoteVersion with
        // updateAvailable true.
        var version = await _client.GetFromJsonAsync<JsonElement>("/api/app/version");
        Assert.Equal("99.0.0", version.GetProperty("remoteVersion").GetString());
        Assert.True(version.GetProperty("updateAvailable").GetBoolean());
    }

    [Fact]
    public async Task Hub_JoinedClientReceivesUpdateProgress_LeftClientDoesNot()
    {
        // The connection goes through the in-memory test server handler, and long polling keeps
        // all hub traffic on plain HTTP requests that this handler can carry.
        var hub = new HubConnectionBuilder()
            .WithUrl(new Uri(_factory.Server.BaseAddress, "hubs/dashboard"), o =>
            {
                o.HttpMessageHandlerFactory = _ => _factory.Server.CreateHandler();
                o.Transports = HttpTransportType.LongPolling;
            })
            .Build();
        var received = new List<int>();
        // The handler runs on a SignalR client thread while the test reads the list, so both sides
        // lock it.
        hub.On<JsonElement>("UpdateProgress", p => { lock (received) received.Add(p.GetProperty("percent").GetInt32()); });
        await hub.StartAsync();
        // The hub context sends from outside any hub method, the same way the server side
        // broadcasts progress.
        var context = _factory.Services.GetRequiredService<IHubContext<DashboardHub>>();

        await hub.InvokeAsync("JoinDashboard");
        await context.SendUpdateProgress("exe", 40, "40 / 100 MB");
        // Waits up to 50 × 100 ms = 5 s for the first message to arrive before leaving the
        // dashboard.
        for (var i = 0; i < 50 && received.Count == 0; i++) await Task.Delay(100);
        await hub.InvokeAsync("LeaveDashboard");
        await context.SendUpdateProgress("exe", 80, "80 / 100 MB");
        // The fixed 500 ms wait gives the second message time to arrive if it were going to; the
        // assertion then expects only the 40 sent while joined.
        await Task.Delay(500);

        Assert.Equal([40], received);
        await hub.DisposeAsync();
    }
}
