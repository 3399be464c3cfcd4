/*
 * Tests OnlineSimConnector in two ways. Offline tests run it through a fake HttpMessageHandler,
 * with a currency rate of 90 roubles per USD. The Socket.IO test starts a Node stub server as a
 * child process and talks to it twice over. The connector uses the stub's REST and socket
 * endpoints, while a separate HttpClient drives and inspects the stub through its /control/
 * routes. That test needs its steps in order: connect, publish, receive an order, send an SMS,
 * then disconnect.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SimMiddleware.Core.Currency;
using SimMiddleware.Core.Platforms;
using SimMiddleware.Platforms.OnlineSim;

namespace SimMiddleware.Tests;

/// <summary>OnlineSimConnector: правила без сервера и Socket.IO против заглушки stubs/onlinesim.</summary>
public class OnlineSimTests
{
    [Fact]
    public async Task GetNumberCallback_WithoutSubscriber_IsRejected()
    {
        // No OnNumberRequested handler is attached, so the callback cannot be passed on. It is
        // rejected with "No handler".
        var response = await Connector("key", new AuthMeHandler()).HandleGetNumberCallbackAsync(
            new GetNumberCallback { Service = "wa", OrderId = "1", Number = "79001112233" });

        Assert.False(response.Accepted);
        Assert.Equal("No handler", response.RejectReason);
    }

    [Fact]
    public async Task BalanceAndIncome_AreIncomeRoublesAtConfiguredRate()
    {
        var connector = Connector("key", new AuthMeHandler());

        // Both values come from the income field of /api/auth/me, not from sum: 913.5 ₽ / 90 =
        // 10.15 USD.
        Assert.Equal(10.15m, await connector.GetBalanceAsync());
        Assert.Equal(10.15m, await connector.GetTotalIncomeUsdAsync());
    }

    [Fact]
    public async Task Balance_RefusedKey_IsZero()
    {
        // With a wrong key the handler answers 401, and the connector reports a balance of 0
        // instead of throwing.
        Assert.Equal(0m, await Connector("wrong", new AuthMeHandler()).GetBalanceAsync());
    }

    [Fact]
    public async Task SocketIo_AgainstStandIn_AddNumber_UpdateNumberOrder_AckedSms_DisconnectClears()
    {
        // The stub listens on a free port and accepts the token "key", which is the same key the
        // connector is built with.
        var port = ApiFactory.FreePort();
        using var standIn = ApiFactory.StartStandIn("node", [ApiFactory.RepoPath("stubs/onlinesim/server.js"),
            "--port", port.ToString(), "--token", "key"], port);
        using var control = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/control/") };
        // Polls the stub's /control/state until the predicate holds, because the stub applies
        // socket events asynchronously.
        Task<JsonElement> WaitStateAsync(Func<JsonElement, bool> done) =>
            ApiFactory.WaitForAsync(() => control.GetFromJsonAsync<JsonElement>("state"), done);
        try
        {
            // A real HttpClientHandler is used here because requests must reach the stub process.
            // The REST base and the socket URL both point at it.
            var connector = Connector("key", new HttpClientHandler(), $"http://127.0.0.1:{port}");
            var orders = new TaskCompletionSource<NumberRequest>();
            // TrySetResult keeps only the first order if the handler fires more than once. The
            // handler accepts every order.
            connector.OnNumberRequested += request =>
            {
                orders.TrySetResult(request);
                return Task.FromResult(new NumberResponse { Accepted = true });
            };
            await connector.ConnectAsync();

            // The number is published with '+', but the stub stores it without one.
            await connector.PublishNumbersAsync([new NumberInfo { Phone = "+5491134567890", Country = "AR", Operator = "Movistar AR" }]);
            var published = await WaitStateAsync(s => s.GetProperty("numbers").GetArrayLength() > 0);
            Assert.Equal("5491134567890", published.GetProperty("numbers")[0].GetProperty("number").ToString());

            // The control route makes the stub send an order for the published number. The
            // connector raises OnNumberRequested with the phone without '+' and the order id as
            // the string "9001".
            await control.PostAsJsonAsync("update_number", new { number = "5491134567890", service = "wa", order_id = 9001 });
            var order = await orders.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(("5491134567890", "wa", "9001"), (order.Phone, order.Service, order.OrderId));

            // без ответа сервера (ack add_message_<номер><отправитель>) SendSmsAsync ждал бы 20 с
            await connector.SendSmsAsync("+5491134567890", "WhatsApp", "Код 123-456", DateTimeOffset.UtcNow)
                .WaitAsync(TimeSpan.FromSeconds(10));
            // Exactly one message must be stored, with sender and text unchanged, including the
            // Cyrillic text.
            var message = Assert.Single((await control.GetFromJsonAsync<JsonElement>("state")).GetProperty("messages").EnumerateArray());
            Assert.Equal(("WhatsApp", "Код 123-456"), (message.GetProperty("sender").GetString(), message.GetProperty("message").GetString()));

            // Disconnecting makes the stub drop the published numbers. The poll waits until the
            // list is empty.
            await connector.DisconnectAsync();
            Assert.Equal(0, (await WaitStateAsync(s => s.GetProperty("numbers").GetArrayLength() == 0)).GetProperty("numbers").GetArrayLength());
        }
        finally
        {
            // Killing the stub in finally stops the Node process from outliving a failed
            // assertion.
            standIn.Kill();
        }
    }

    /// <summary>
    /// The default URL is never contacted, because AuthMeHandler answers every request itself and
    /// checks only the path. BaseUrl gets a trailing '/' so relative API paths resolve beneath it,
    /// while SocketUrl is left as is.
    /// </summary>
    private static OnlineSimConnector Connector(string apiKey, HttpMessageHandler handler, string url = "http://127.0.0.1:2053")
    {
        // The Currency:RubPerUsd value of 90 is what turns 913.5 ₽ into 10.15 USD.
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Currency:RubPerUsd"] = "90" })
            .Build();
        return new OnlineSimConnector(
            new HttpClient(handler),
            new FixedOptions(new OnlineSimConfig { ApiKey = apiKey, BaseUrl = url + "/", SocketUrl = url }),
            NullLogger<OnlineSimConnector>.Instance,
            new CurrencyConverter(config));
    }

    /// <summary>GET /api/auth/me с ключом "key": доступно 913.5 ₽; иначе 401.</summary>
    private sealed class AuthMeHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // A request succeeds only when both the path and the Apikey header ("Bearer key")
            // match; anything else gets 401. If the header is absent, GetValues throws.
            var ok = request.RequestUri!.AbsolutePath == "/api/auth/me"
                && request.Headers.GetValues("Apikey").Single() == "Bearer key";
            return Task.FromResult(ok
                ? new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StringContent(
                        """{"id":1,"name":"r","balance":{"income":913.5,"sum":2000},"group":1}""",
                        System.Text.Encoding.UTF8, "application/json")
                }
                : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        }
    }

    /// <summary>
    /// Returns the same config for every name and never reports changes, so the connector sees
    /// fixed settings.
    /// </summary>
    private sealed class FixedOptions(OnlineSimConfig value) : IOptionsMonitor<OnlineSimConfig>
    {
        public OnlineSimConfig CurrentValue => value;
        public OnlineSimConfig Get(string? name) => value;
        public IDisposable? OnChange(Action<OnlineSimConfig, string?> listener) => null;
    }
}
