/*
 * Tests of the hosted background services, run against a factory that adds a connected
 * FakeConnector named "fake" next to the real platform connectors. Instead of waiting for service
 * timers, RunStepAsync calls one named private step of a service once through reflection. Each
 * test seeds rows, runs a step, and reads the rows back. The publisher test is the exception: it
 * waits for the running service itself. The fixture is shared, so every test uses its own phone
 * numbers, and the fake's Sms and Published lists build up across tests.
 */
using System.Reflection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SimMiddleware.Api.Services;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Numbers;
using SimMiddleware.Core.Platforms;

namespace SimMiddleware.Tests;

/// <summary>Фоновые сервисы: состояния номеров, очередь SMS, публикация и заказы платформ.</summary>
public class BackgroundJobsTests : IClassFixture<BackgroundJobsTests.FakePlatformFactory>
{
    /// <summary>Программа с подключённой тестовой платформой "fake" рядом с тремя настоящими.</summary>
    public class FakePlatformFactory : ApiFactory
    {
        /// <summary>
        /// A single instance is registered as a singleton, so the object the tests inspect is the
        /// same one the app calls.
        /// </summary>
        public FakeConnector Platform { get; } = new("fake");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            base.ConfigureWebHost(builder);
            builder.ConfigureServices(s => s.AddSingleton<IPlatformConnector>(Platform));
        }
    }

    /// <summary>
    /// Both states count as available to platforms; a card released back to Ready may already have
    /// been switched to Published by the running publisher, so the assertions accept either.
    /// </summary>
    private static readonly NumberState[] Publishable = [NumberState.Ready, NumberState.Published];
    private readonly FakePlatformFactory _factory;

    public BackgroundJobsTests(FakePlatformFactory factory) { _factory = factory; }

    /// <summary>Один проход фонового сервиса — его приватный шаг цикла.</summary>
    private Task RunStepAsync<TService>(string step) where TService : IHostedService
    {
        // Single throws unless exactly one hosted service of that type is registered.
        var service = _factory.Services.GetServices<IHostedService>().OfType<TService>().Single();
        // The step must be a private instance method that takes one CancellationToken and returns
        // a Task; it is invoked directly, outside the service's own loop.
        return (Task)typeof(TService).GetMethod(step, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(service, [CancellationToken.None])!;
    }

    /// <summary>
    /// Loads the tracked card, lets the caller change it, then saves, so the change is written in
    /// the same context it was read in.
    /// </summary>
    private Task UpdateAsync(int simId, Action<SimCard> change) => _factory.WithDbAsync(async db =>
    {
        change(await db.SimCards.SingleAsync(s => s.Id == simId));
        return await db.SaveChangesAsync();
    });

    private Task<SimCard> SimAsync(int id) => _factory.WithDbAsync(db => db.SimCards.SingleAsync(s => s.Id == id));

    [Fact]
    public async Task NumberStates_LockTimeoutCooldownAndExpiredBans()
    {
        var inUse = await _factory.AddSimAsync("+5491100003001", NumberState.InUse);
        // LockedAt 30 minutes in the past puts this in-use lock beyond the timeout that
        // ProcessTimeoutsAsync enforces.
        await UpdateAsync(inUse.Id, s => { s.LockedBy = "herosms"; s.LockedAt = DateTimeOffset.UtcNow.AddMinutes(-30); });
        var cooling = await _factory.AddSimAsync("+5491100003002", NumberState.Locked);
        // UpdatedAt 10 minutes ago makes the Locked card old enough for the cooldown step to
        // release it.
        await UpdateAsync(cooling.Id, s => s.UpdatedAt = DateTimeOffset.UtcNow.AddMinutes(-10));
        var banExpired = await _factory.AddSimAsync("+5491100003003", NumberState.Banned);
        var stillBanned = await _factory.AddSimAsync("+5491100003004", NumberState.Banned);
        await _factory.WithDbAsync(db =>
        {
            var past = DateTimeOffset.UtcNow.AddMinutes(-1);
            // banExpired has only an expired ban. stillBanned has one expired and one active ban,
            // so the step must remove just the expired row and keep that card Banned, which leaves
            // one ban.
            db.Bans.AddRange(
                new Ban { SimCardId = banExpired.Id, ExpiresAt = past },
                new Ban { SimCardId = stillBanned.Id, ExpiresAt = past },
                new Ban { SimCardId = stillBanned.Id, ExpiresAt = DateTimeOffset.UtcNow.AddHours(1) });
            return db.SaveChangesAsync();
        });

        // The three steps run in sequence, each through a single call with no timer involved.
        await RunStepAsync<NumberStateService>("ProcessTimeoutsAsync");
        await RunStepAsync<NumberStateService>("ProcessCooldownsAsync");
        await RunStepAsync<NumberStateService>("ProcessExpiredBansAsync");

        var timedOut = await SimAsync(inUse.Id);
        // A timed-out lock moves the card from InUse to Locked and also clears LockedBy.
        Assert.Equal((NumberState.Locked, null), (timedOut.State, timedOut.LockedBy));
        Assert.Contains((await SimAsync(cooling.Id)).State, Publishable);
        Assert.Contains((await SimAsync(banExpired.Id)).State, Publishable);
        Assert.Equal(NumberState.Banned, (await SimAsync(stillBanned.Id)).State);
        Assert.Equal(1, await _factory.WithDbAsync(db => db.Bans.CountAsync(b => b.SimCardId == stillBanned.Id)));
    }

    [Fact]
    public async Task Outbox_RoutesPendingSms_FailsThoseOlderThan30Minutes()
    {
        var sim = await _factory.AddSimAsync("+5491100003005");
        var (pending, old) = await _factory.WithDbAsync(async db =>
        {
            // recent keeps the default ReceivedAt and must be sent. stale is 40 minutes old, past
            // the 30-minute limit, and must be marked Failed without being sent.
            var recent = new SmsMessage { SimCardId = sim.Id, Phone = sim.Phone!, Sender = "WA", Message = "retry me", Status = SmsStatus.Received };
            var stale = new SmsMessage { SimCardId = sim.Id, Phone = sim.Phone!, Sender = "WA", Message = "too old", Status = SmsStatus.Received, ReceivedAt = DateTimeOffset.UtcNow.AddMinutes(-40) };
            db.SmsMessages.AddRange(recent, stale);
            await db.SaveChangesAsync();
            return (recent.Id, stale.Id);
        });

        await RunStepAsync<SmsOutboxService>("ProcessPendingSmsAsync");

        var sent = await _factory.WithDbAsync(db => db.SmsMessages.SingleAsync(s => s.Id == pending));
        Assert.Equal(SmsStatus.Sent, sent.Status);
        Assert.NotNull(sent.SentAt);
        // FakeConnector records each SMS as "phone:message", so this proves the message went out
        // through the fake platform.
        Assert.Contains($"{sim.Phone}:retry me", _factory.Platform.Sms);
        Assert.Equal(SmsStatus.Failed, (await _factory.WithDbAsync(db => db.SmsMessages.SingleAsync(s => s.Id == old))).Status);
    }

    [Fact]
    public async Task Publisher_RestoresLocks_PublishesReadyNumbers_PlatformOrderLocksSim()
    {
        var locked = await _factory.AddSimAsync("+5491100003010", NumberState.Locked);
        await UpdateAsync(locked.Id, s => { s.LockedBy = "herosms"; s.LockedAt = DateTimeOffset.UtcNow.AddMinutes(-1); });
        var ready = await _factory.AddSimAsync("+5491100003011");
        // заказ залочил номер в памяти, а в БД он ещё Ready: не публикуется и не помечается Published
        await _factory.Services.GetRequiredService<INumberLockService>().TryLockAsync("+5491100003012", "onlinesim", TimeSpan.FromMinutes(5));
        var ordering = await _factory.AddSimAsync("+5491100003012");

        // Публикатор стартует через 30 секунд после запуска программы
        for (var i = 0; i < 60 && !_factory.Platform.Published.Contains(ready.Phone!); i++)
            await Task.Delay(1000);

        // The loop above gives the publisher up to 60 s to reach the ready number. The Locked
        // card, whose herosms lock was restored, must not appear among the published numbers.
        Assert.Contains(ready.Phone!, _factory.Platform.Published);
        Assert.DoesNotContain(locked.Phone!, _factory.Platform.Published);
        // The lock service owner comes back as herosms, taken from the card's LockedBy in the
        // database.
        Assert.Equal("herosms", await _factory.Services.GetRequiredService<INumberLockService>().GetLockOwnerAsync(locked.Phone!));
        Assert.Equal(NumberState.Published, (await SimAsync(ready.Id)).State);
        // The in-memory onlinesim lock alone keeps this card Ready in the database.
        Assert.Equal(NumberState.Ready, (await SimAsync(ordering.Id)).State);

        // RequestAsync raises the handler the app subscribed on the fake. A free published number
        // is accepted and gets locked by "fake"; the herosms-locked number is refused.
        Assert.True((await _factory.Platform.RequestAsync(ready.Phone!, "wa")).Accepted);
        Assert.False((await _factory.Platform.RequestAsync(locked.Phone!, "wa")).Accepted);
        var ordered = await SimAsync(ready.Id);
        Assert.Equal((NumberState.Locked, "fake"), (ordered.State, ordered.LockedBy));
    }
}
