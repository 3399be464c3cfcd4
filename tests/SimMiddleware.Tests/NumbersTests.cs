/*
 * Tests number allocation, number locks, incoming SMS routing and the circuit breaker. Allocator
 * and cooldown tests share one ApiFactory fixture for the whole class, so they share its services
 * and database. That is why each test uses its own phone numbers. Lock, router and breaker tests
 * build fresh in-memory instances instead.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Numbers;
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Tests;

/// <summary>Аллокатор, локи, маршрутизация SMS, circuit breaker.</summary>
public class NumbersTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;
    /// <summary>
    /// Resolved from the shared fixture, so locks taken in one test stay in effect for later tests
    /// that use the same phone number.
    /// </summary>
    private readonly NumberAllocator _allocator;

    public NumbersTests(ApiFactory factory)
    {
        _factory = factory;
        _allocator = factory.Services.GetRequiredService<NumberAllocator>();
    }

    /// <summary>
    /// The service defaults to "wa". Cooldowns are keyed by service, so the cooldown test passes a
    /// different service to check that the block is per service.
    /// </summary>
    private Task<NumberResponse> RequestAsync(string phone, string platform, string service = "wa") =>
        _allocator.HandleNumberRequestAsync(new NumberRequest { Phone = phone, Platform = platform, Service = service });

    [Fact]
    public async Task Allocator_AcceptsThenRefusesSecondPlatformWhileLocked_ReleaseFrees()
    {
        var sim = await _factory.AddSimAsync("+5491100001001");

        // The first request sends the number without its '+' and is still accepted. That shows the
        // allocator matches it to the stored "+…" number and locks it for onlinesim.
        Assert.True((await RequestAsync(sim.Phone!.TrimStart('+'), "onlinesim")).Accepted);
        var second = await RequestAsync(sim.Phone!, "herosms");
        Assert.False(second.Accepted);
        // The refusal reason names the platform that holds the lock.
        Assert.Contains("onlinesim", second.RejectReason);

        // Releasing the lock lets a different platform take the same number straight away.
        await _allocator.ReleaseNumberAsync(sim.Phone!);
        Assert.True((await RequestAsync(sim.Phone!, "herosms")).Accepted);
    }

    [Fact]
    public async Task Allocator_RefusesUnknownPhoneBannedSimAndCooldown()
    {
        Assert.False((await RequestAsync("+5491100009999", "onlinesim")).Accepted);

        var banned = await _factory.AddSimAsync("+5491100001002");
        await _factory.WithDbAsync(db =>
        {
            // This ban has no ExpiresAt, so it stays in force. The second ban is for another
            // platform and expired an hour ago.
            db.Bans.Add(new Ban { SimCardId = banned.Id, Platform = "herosms" });
            db.Bans.Add(new Ban { SimCardId = banned.Id, Platform = "onlinesim", ExpiresAt = DateTimeOffset.UtcNow.AddHours(-1) });
            return db.SaveChangesAsync();
        });
        Assert.False((await RequestAsync(banned.Phone!, "herosms")).Accepted);
        Assert.True((await RequestAsync(banned.Phone!, "onlinesim")).Accepted); // бан на другую платформу и истёкший — не мешают

        var cooled = await _factory.AddSimAsync("+5491100001003");
        // The cooldown is added on behalf of onlinesim, but it still blocks simaggregator for the
        // same phone and service "wa". A different service on that phone is accepted.
        await _factory.Services.GetRequiredService<CooldownService>().AddCooldownAsync(cooled.Phone!, "wa", "onlinesim");
        Assert.False((await RequestAsync(cooled.Phone!, "simaggregator", "wa")).Accepted);
        Assert.True((await RequestAsync(cooled.Phone!, "simaggregator", "tg")).Accepted);
    }

    [Fact]
    public async Task Cooldowns_CleanupDeletesOnlyExpired()
    {
        await _factory.WithDbAsync(db =>
        {
            db.ServiceCooldowns.Add(new ServiceCooldown { Phone = "+5491100001004", Service = "wa", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });
            db.ServiceCooldowns.Add(new ServiceCooldown { Phone = "+5491100001004", Service = "tg", ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
            return db.SaveChangesAsync();
        });

        // CleanupExpiredAsync returns the number of rows it removed. Only the row that expired a
        // minute ago should go, which leaves the "tg" row.
        Assert.Equal(1, await _factory.Services.GetRequiredService<CooldownService>().CleanupExpiredAsync());
        Assert.Equal("tg", Assert.Single(await _factory.WithDbAsync(db => Task.FromResult(
            db.ServiceCooldowns.Where(c => c.Phone == "+5491100001004").ToList()))).Service);
    }

    [Fact]
    public async Task Lock_LapsesAfterTtl()
    {
        var locks = new InMemoryNumberLockService();
        // The 50 ms TTL lets the lock lapse during the 100 ms delay. Until then a second platform
        // is refused, and after it the lock has no owner and can be taken again.
        Assert.True(await locks.TryLockAsync("+1", "onlinesim", TimeSpan.FromMilliseconds(50)));
        Assert.False(await locks.TryLockAsync("+1", "herosms", TimeSpan.FromMinutes(1)));
        await Task.Delay(100);
        Assert.Null(await locks.GetLockOwnerAsync("+1"));
        Assert.True(await locks.TryLockAsync("+1", "herosms", TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public async Task Router_SendsToLockOwnerOrAllConnected_AndThrowsWhenNoneTakes()
    {
        var locks = new InMemoryNumberLockService();
        var a = new FakeConnector("a");
        var b = new FakeConnector("b");
        var offline = new FakeConnector("c", connected: false);
        // Connector "c" reports itself as not connected, so the router should never hand it an
        // SMS.
        var router = new SmsRouter([a, b, offline], locks, NullLogger<SmsRouter>.Instance);
        string? routedTo = null;
        // The fourth argument of OnSmsRouted holds the names of the platforms that received the
        // SMS, joined by commas. The test keeps the last value.
        router.OnSmsRouted += (_, _, _, platforms) => routedTo = platforms;

        // With no lock on "+1", the SMS goes to every connected connector, which gives "a,b".
        await router.RouteIncomingSmsAsync("+1", "WA", "all", DateTimeOffset.UtcNow);
        Assert.Equal("a,b", routedTo);
        Assert.Empty(offline.Sms);

        // The lock owner is a connector name, so this lock makes the router deliver only to "b".
        await locks.TryLockAsync("+1", "b", TimeSpan.FromMinutes(1));
        await router.RouteIncomingSmsAsync("+1", "WA", "owner", DateTimeOffset.UtcNow);
        Assert.Equal("b", routedTo);
        Assert.DoesNotContain("+1:owner", a.Sms);

        // The only connected connector fails to send and the other one is offline. No platform
        // takes the SMS, so the router throws InvalidOperationException.
        var failing = new SmsRouter([new FakeConnector("x", failSms: true), offline], locks, NullLogger<SmsRouter>.Instance);
        await Assert.ThrowsAsync<InvalidOperationException>(() => failing.RouteIncomingSmsAsync("+2", "WA", "none", DateTimeOffset.UtcNow));
    }

    [Fact]
    public async Task CircuitBreaker_OpensAtThreshold_OneTrialAfterTimeout_ClosesOnSuccess()
    {
        // With a threshold of 2, the breaker opens on the second failure. After 50 ms it lets
        // exactly one trial request through.
        var cb = new CircuitBreaker(failureThreshold: 2, timeout: TimeSpan.FromMilliseconds(50));
        cb.RecordFailure();
        Assert.True(cb.AllowRequest());
        cb.RecordFailure();
        Assert.False(cb.AllowRequest());

        await Task.Delay(80);
        // Once the timeout has passed, the first call is allowed as the trial and the next is
        // refused. A failed trial opens the breaker again for another full timeout.
        Assert.True(cb.AllowRequest());
        Assert.False(cb.AllowRequest()); // одна пробная попытка
        cb.RecordFailure();
        Assert.False(cb.AllowRequest()); // снова открыт

        await Task.Delay(80);
        Assert.True(cb.AllowRequest());
        // A successful trial resets FailureCount to 0 and closes the breaker, so requests flow
        // freely again.
        cb.RecordSuccess();
        Assert.Equal(0, cb.FailureCount);
        Assert.True(cb.AllowRequest());
    }
}
