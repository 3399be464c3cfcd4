using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using SimMiddleware.Core.Currency;
using SimMiddleware.Platforms.OnlineSim;

namespace SimMiddleware.Tests;

/// <summary>Правила OnlineSimConnector, не требующие сервера.</summary>
public class OnlineSimTests
{
    [Fact]
    public async Task GetNumberCallback_WithoutSubscriber_IsRejected()
    {
        var response = await Connector("key").HandleGetNumberCallbackAsync(
            new GetNumberCallback { Service = "wa", OrderId = "1", Number = "79001112233" });

        Assert.False(response.Accepted);
        Assert.Equal("No handler", response.RejectReason);
    }

    [Fact]
    public async Task BalanceAndIncome_AreIncomeRoublesAtConfiguredRate()
    {
        var connector = Connector("key");

        Assert.Equal(10.15m, await connector.GetBalanceAsync());
        Assert.Equal(10.15m, await connector.GetTotalIncomeUsdAsync());
    }

    [Fact]
    public async Task Balance_RefusedKey_IsZero()
    {
        Assert.Equal(0m, await Connector("wrong").GetBalanceAsync());
    }

    private static OnlineSimConnector Connector(string apiKey)
    {
        var config = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Currency:RubPerUsd"] = "90" })
            .Build();
        return new OnlineSimConnector(
            new HttpClient(new AuthMeHandler()),
            new FixedOptions(new OnlineSimConfig { ApiKey = apiKey, BaseUrl = "http://127.0.0.1:2053/" }),
            NullLogger<OnlineSimConnector>.Instance,
            new CurrencyConverter(config));
    }

    /// <summary>GET /api/auth/me с ключом "key": доступно 913.5 ₽; иначе 401.</summary>
    private sealed class AuthMeHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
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

    private sealed class FixedOptions(OnlineSimConfig value) : IOptionsMonitor<OnlineSimConfig>
    {
        public OnlineSimConfig CurrentValue => value;
        public OnlineSimConfig Get(string? name) => value;
        public IDisposable? OnChange(Action<OnlineSimConfig, string?> listener) => null;
    }
}
