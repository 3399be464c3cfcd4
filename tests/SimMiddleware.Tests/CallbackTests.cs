/*
 * Drives the platform callback endpoints over HTTP and checks the results in the database and in
 * the lock service. A get-number callback locks the SIM and opens an Active order. Completing
 * releases the SIM to Active and adds a service cooldown, while cancelling releases it without
 * one. A second platform asking for a locked number is told "busy". Both tests share one
 * ApiFactory and use separate phone numbers.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Numbers;

namespace SimMiddleware.Tests;

/// <summary>Колбэки платформ: заказ, лок SIM, завершение, отмена, кулдаун.</summary>
public class CallbackTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _factory;
    private readonly HttpClient _client;

    public CallbackTests(ApiFactory factory)
    {
        _factory = factory;
        _client = factory.CreateClient();
    }

    /// <summary>
    /// The response body is read as JSON whatever the status code, so tests check the "status" and
    /// "reason" fields rather than HTTP codes.
    /// </summary>
    private async Task<JsonElement> PostAsync(string url, object body) =>
        await (await _client.PostAsJsonAsync("/api/callback/" + url, body)).Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// Snapshot of one phone: its card, all its orders and how many cooldown rows exist for it.
    /// </summary>
    private Task<(SimCard Sim, List<PlatformOrder> Orders, int Cooldowns)> StateAsync(string phone) => _factory.WithDbAsync(async db =>
        (await db.SimCards.SingleAsync(s => s.Phone == phone),
         await db.PlatformOrders.Where(o => o.Phone == phone).ToListAsync(),
         await db.ServiceCooldowns.CountAsync(c => c.Phone == phone)));

    private Task<string?> LockOwnerAsync(string phone) =>
        _factory.Services.GetRequiredService<INumberLockService>().GetLockOwnerAsync(phone);

    [Fact]
    public async Task OnlineSim_GetNumberLocksSim_CompleteReleasesWithCooldown_CancelWithout()
    {
        var sim = await _factory.AddSimAsync("+5491100002001");
        var number = sim.Phone!.TrimStart('+'); // OnlineSIM присылает номер без "+"
        var body = new Dictionary<string, string> { ["number"] = number, ["service"] = "wa", ["order_id"] = "77" };

        // Обработчик заказов подписывает PlatformPublisherService после стартовой задержки
        var answer = await PostAsync("onlinesim/get-number", body);
        // Until the order handler is subscribed, the endpoint answers with reason "No handler";
        // the loop retries once a second for up to 60 s, and any other non-ok reason fails at
        // once.
        for (var i = 0; i < 60 && answer.GetProperty("status").GetString() != "ok"; i++)
        {
            Assert.Equal("No handler", answer.GetProperty("reason").GetString());
            await Task.Delay(1000);
            answer = await PostAsync("onlinesim/get-number", body);
        }
        Assert.Equal("ok", answer.GetProperty("status").GetString());
        var (locked, orders, _) = await StateAsync(sim.Phone!);
        Assert.Equal((NumberState.Locked, "onlinesim"), (locked.State, locked.LockedBy));
        Assert.Equal((OrderStatus.Active, "wa"), (Assert.Single(orders).Status, orders[0].Service));

        // The complete callback names only the number; the Active order for it is the one that
        // gets closed.
        await PostAsync("onlinesim/complete", new { number });
        var (done, doneOrders, cooldowns) = await StateAsync(sim.Phone!);
        Assert.Equal((NumberState.Active, null), (done.State, done.LockedBy));
        Assert.Equal(OrderStatus.Completed, doneOrders[0].Status);
        Assert.Null(await LockOwnerAsync(sim.Phone!));
        // Completing the wa order leaves exactly one cooldown row for this phone.
        Assert.Equal(1, cooldowns);

        // The same body is reused with service changed to tg, so a second order opens on the
        // released number.
        body["service"] = "tg";
        await PostAsync("onlinesim/get-number", body);
        await PostAsync("onlinesim/cancel", new { number });
        var (_, cancelled, cooldownsAfterCancel) = await StateAsync(sim.Phone!);
        Assert.Contains(cancelled, o => o.Service == "tg" && o.Status == OrderStatus.Cancelled);
        // Cancelling the tg order adds no cooldown, so the count stays at the one from wa.
        Assert.Equal(1, cooldownsAfterCancel);
    }

    [Fact]
    public async Task SimAggregator_GetNumber_SecondPlatformBusy_CancelAddsNoCooldown()
    {
        var sim = await _factory.AddSimAsync("+5491100002002");

        // SimAggregator sends the phone with "+" and uses "orderId" rather than OnlineSIM's
        // "order_id".
        var ok = await PostAsync("simaggregator/get-number", new { phone = sim.Phone, service = "wa", orderId = "1" });
        Assert.Equal("ok", ok.GetProperty("status").GetString());
        Assert.Equal("simaggregator", await LockOwnerAsync(sim.Phone!));

        // While simaggregator holds the lock, herosms gets "busy", and the reason names the
        // current owner.
        var busy = await PostAsync("herosms/get-number", new { phone = sim.Phone, service = "wa" });
        Assert.Equal("busy", busy.GetProperty("status").GetString());
        Assert.Contains("simaggregator", busy.GetProperty("reason").GetString());

        // Complete with action "cancel" acts as a cancel: the order becomes Cancelled and no
        // cooldown is added.
        await PostAsync("simaggregator/complete", new { phone = sim.Phone, action = "cancel" });
        var (released, orders, cooldowns) = await StateAsync(sim.Phone!);
        Assert.Equal(NumberState.Active, released.State);
        Assert.Equal(OrderStatus.Cancelled, Assert.Single(orders).Status);
        Assert.Equal(0, cooldowns);
    }
}
