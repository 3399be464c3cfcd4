/*
 * Integration tests drive the HTTP API through one in-process host that all tests in the class
 * share via IClassFixture. They seed SIMs, SMS and earnings directly in the database. Because the
 * database is shared, each test uses its own phone numbers. Checks on shared totals use Contains,
 * >=, before/after differences or a platform name unique to the test.
 */
using System.Net;
using System.Net.Http.Json;
using SimMiddleware.Api.Controllers;
using SimMiddleware.Core.Domain;

namespace SimMiddleware.Tests;

/// <summary>HTTP-задачи: номера, SMS, баны, аудит, заработок.</summary>
public class ApiJobsTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;
    private readonly HttpClient _client;

    public ApiJobsTests(ApiFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// Assumes the response body deserializes to a non-null value.
    /// </summary>
    private async Task<T> GetAsync<T>(string url) => (await _client.GetFromJsonAsync<T>(url))!;

    /// <summary>
    /// Leaving receivedAt as default(DateTimeOffset) means it is unset; the SMS tests count such
    /// rows as received today.
    /// </summary>
    private Task AddSmsAsync(SimCard sim, string message, SmsStatus status, DateTimeOffset receivedAt = default) =>
        _factory.WithDbAsync(db =>
        {
            db.SmsMessages.Add(new SmsMessage
            {
                SimCardId = sim.Id, Phone = sim.Phone!, Sender = "WhatsApp", Message = message, Status = status, ReceivedAt = receivedAt
            });
            return db.SaveChangesAsync();
        });

    [Fact]
    public async Task Numbers_FilterPageCardSmsAndStats()
    {
        var ready = await _factory.AddSimAsync("+5491100000001");
        await _factory.AddSimAsync("+5491100000002", NumberState.Locked);
        await AddSmsAsync(ready, "code 123", SmsStatus.Received);

        // Other tests also add Ready SIMs, so this checks membership and the filter, not an exact
        // list.
        var readyList = await GetAsync<List<SimCard>>("/api/numbers?state=Ready");
        Assert.Contains(readyList, s => s.Id == ready.Id);
        Assert.All(readyList, s => Assert.Equal(NumberState.Ready, s.State));
        // take=1 limits the page to a single row.
        Assert.Single(await GetAsync<List<SimCard>>("/api/numbers?take=1"));
        Assert.Equal(ready.Phone, (await GetAsync<SimCard>($"/api/numbers/{ready.Id}")).Phone);
        // Id 999999 is assumed never to exist, so it answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/numbers/999999")).StatusCode);
        Assert.Equal("code 123", Assert.Single(await GetAsync<List<SmsMessage>>($"/api/numbers/{ready.Id}/sms")).Message);

        var stats = await GetAsync<NumberStatsDto>("/api/numbers/stats");
        Assert.True(stats.ByState["Locked"] >= 1);
        Assert.True(stats.SmsToday >= 1); // ReceivedAt не задан — время вставки
    }

    [Fact]
    public async Task Sms_FiltersNewestFirstOneAndTodayStats()
    {
        var sim = await _factory.AddSimAsync("+5491100000011");
        await AddSmsAsync(sim, "old", SmsStatus.Received, DateTimeOffset.UtcNow.AddDays(-2));
        await AddSmsAsync(sim, "routed", SmsStatus.Routed);

        // "0000011" is only part of "+5491100000011", so the phone filter matches a fragment. The
        // routed message has no explicit time and the old one is two days back, so newest first
        // puts "routed" ahead.
        var all = await GetAsync<List<SmsMessage>>("/api/sms?phone=0000011");
        Assert.Equal(["routed", "old"], all.Select(s => s.Message));
        // The lowercase "routed" still selects Routed messages, so the status value is read
        // case-insensitively.
        var routed = Assert.Single(await GetAsync<List<SmsMessage>>("/api/sms?phone=0000011&status=routed"));
        Assert.Equal("routed", (await GetAsync<SmsMessage>($"/api/sms/{routed.Id}")).Message);
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/sms/999999")).StatusCode);

        var stats = await GetAsync<SmsStatsDto>("/api/sms/stats");
        Assert.True(stats.TodayByStatus["Routed"] >= 1);
        // The "old" message dated two days back guarantees that the all-time total exceeds
        // today's.
        Assert.True(stats.TotalAll > stats.TotalToday);
    }

    [Fact]
    public async Task Bans_CreateById_BansSimWritesAuditAndAnswers404ForUnknown()
    {
        var sim = await _factory.AddSimAsync("+5491100000021");

        var resp = await _client.PostAsJsonAsync("/api/bans", new CreateBanRequest { SimCardId = sim.Id, Platform = "onlinesim", Reason = "spam", DurationHours = 1 });
        Assert.Equal(HttpStatusCode.Created, resp.StatusCode);
        var ban = (await resp.Content.ReadFromJsonAsync<Ban>())!;

        // Creating a ban switches the SIM's state to Banned.
        Assert.Equal(NumberState.Banned, (await GetAsync<SimCard>($"/api/numbers/{sim.Id}")).State);
        Assert.Equal(sim.Phone, (await GetAsync<Ban>($"/api/bans/{ban.Id}")).SimCard!.Phone);
        // Exactly one audit row exists for the new ban, and its details include the reason.
        var audit = Assert.Single(await GetAsync<List<AuditLog>>($"/api/audit?entityType=Ban&entityId={ban.Id}"));
        Assert.Equal("created", audit.Action);
        Assert.Contains("spam", audit.Details);

        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/api/bans/999999")).StatusCode);
        // An unknown SimCardId answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.PostAsJsonAsync("/api/bans", new CreateBanRequest { SimCardId = 999999 })).StatusCode);
    }

    [Fact]
    public async Task Bans_ByPhone_DeleteKeepsBannedWhileAnotherActiveBanStays()
    {
        var sim = await _factory.AddSimAsync("+5491100000031");
        async Task<int> BanAsync(string platform) =>
            (await (await _client.PostAsJsonAsync("/api/bans/by-phone", new CreateBanByPhoneRequest { Phone = sim.Phone!, Platform = platform }))
                .Content.ReadFromJsonAsync<Ban>())!.Id;
        // Two active bans on different platforms for the same SIM.
        var first = await BanAsync("herosms");
        var second = await BanAsync("simaggregator");

        Assert.Equal(HttpStatusCode.NoContent, (await _client.DeleteAsync($"/api/bans/{first}")).StatusCode);
        // The second ban is still active, so the SIM stays Banned.
        Assert.Equal(NumberState.Banned, (await GetAsync<SimCard>($"/api/numbers/{sim.Id}")).State);
        // Among the audit rows for the first ban, exactly one has the action "deleted".
        Assert.Equal("deleted", Assert.Single(await GetAsync<List<AuditLog>>($"/api/audit?entityType=Ban&entityId={first}"), a => a.Action == "deleted").Action);

        await _client.DeleteAsync($"/api/bans/{second}");
        // With no active ban left, the state becomes Active, not Ready, the state the SIM was
        // seeded with.
        Assert.Equal(NumberState.Active, (await GetAsync<SimCard>($"/api/numbers/{sim.Id}")).State);

        // A phone with no SIM answers 404.
        var unknown = await _client.PostAsJsonAsync("/api/bans/by-phone", new CreateBanByPhoneRequest { Phone = "+000" });
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task Bans_ActiveOnlyAndStats()
    {
        var sim = await _factory.AddSimAsync("+5491100000041");
        var before = await GetAsync<BanStatsDto>("/api/bans/stats");
        // A negative duration makes the first ban expired from the start; the second has no
        // duration, so it never expires.
        await _client.PostAsJsonAsync("/api/bans", new CreateBanRequest { SimCardId = sim.Id, Platform = "stats-test", DurationHours = -1 });
        await _client.PostAsJsonAsync("/api/bans", new CreateBanRequest { SimCardId = sim.Id, Platform = "stats-test" });

        // The default listing shows active bans only, leaving just the permanent one with a null
        // ExpiresAt.
        var active = Assert.Single(await GetAsync<List<BanDto>>($"/api/bans?simCardId={sim.Id}"));
        Assert.True(active.IsActive);
        Assert.Null(active.ExpiresAt);
        Assert.Equal(2, (await GetAsync<List<BanDto>>($"/api/bans?simCardId={sim.Id}&activeOnly=false")).Count);

        var after = await GetAsync<BanStatsDto>("/api/bans/stats");
        Assert.Equal(before.TotalBans + 2, after.TotalBans);
        Assert.Equal(before.ActiveBans + 1, after.ActiveBans);
        // ByPlatform reports 1 for the two stats-test bans, matching the single active one.
        Assert.Equal(1, after.ByPlatform["stats-test"]);
    }

    [Fact]
    public async Task Earnings_SummaryLeavesOutAccountRowsAndGonePhones_RefreshReportsDisconnected()
    {
        var sim = await _factory.AddSimAsync("+5491100000051");
        await _factory.WithDbAsync(db =>
        {
            // Only the two cumulative rows for the seeded SIM count toward the amount: 2.5 + 1 =
            // 3.5. The "wa" row counts as the one activation. The account row and the phone with
            // no SIM are left out.
            db.Earnings.AddRange(
                new Earning { Phone = sim.Phone!, Platform = "herosms", Service = "cumulative", Amount = 2.5m },
                new Earning { Phone = sim.Phone!, Platform = "herosms", Service = "wa", Amount = 0.5m },
                new Earning { Phone = sim.Phone!, Platform = "simaggregator", Service = "cumulative", Amount = 1m, CreatedAt = DateTimeOffset.UtcNow.AddDays(-10) },
                new Earning { Phone = "__account__", Platform = "onlinesim", Service = "cumulative", Amount = 100m },
                new Earning { Phone = "+5491199999999", Platform = "herosms", Service = "cumulative", Amount = 7m });
            return db.SaveChangesAsync();
        });

        var all = await GetAsync<EarningsSummary>("/api/earnings");
        Assert.Equal(3.5m, all.TotalAmount);
        Assert.Equal(1, all.TotalActivations);
        Assert.Equal(sim.Phone, Assert.Single(all.BySim).Phone);
        // onlinesim does not appear because its only row is the account row.
        Assert.Equal(["herosms", "simaggregator"], all.ByPlatform.Select(p => p.Platform));
        // days=1 drops the simaggregator row from ten days ago, leaving 2.5.
        Assert.Equal(2.5m, (await GetAsync<EarningsSummary>("/api/earnings?days=1")).TotalAmount);

        var refresh = (await (await _client.PostAsync("/api/earnings/refresh", null)).Content.ReadFromJsonAsync<EarningsRefreshResult>())!;
        Assert.Equal(0, refresh.Count);
        // The test host runs no platform connections, so the refresh finds nothing and its message
        // reports each platform as not connected.
        Assert.Equal("HeroSMS: не подключен | SA: не подключен | OnlineSIM: не подключен", refresh.Message);
    }
}
