/*
 * Receives HTTP callbacks from three SIM-number platforms, OnlineSIM, SimAggregator and HeroSMS,
 * each with endpoints for number requests and order completion. A get-number callback first asks a
 * connector or the NumberAllocator whether the phone may be handed out. If it may, an Active
 * PlatformOrder row is written and the matching SimCard is marked Locked by that platform.
 * Completion and cancel callbacks go through CompleteOrderAsync, which closes the newest active
 * order, returns the SIM card to Active, releases the allocator lock and, for completed orders
 * with a known service, starts a cooldown. Each database helper opens its own DI scope to get a
 * fresh AppDbContext.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SimMiddleware.Core.Domain;
using SimMiddleware.Core.Numbers;
using SimMiddleware.Core.Platforms;
using SimMiddleware.Infrastructure.Persistence;
using SimMiddleware.Platforms.OnlineSim;
using SimMiddleware.Api.Services;
namespace SimMiddleware.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class CallbackController : ControllerBase
{
    private readonly IEnumerable<IPlatformConnector> _platforms;
    private readonly NumberAllocator _allocator;
    private readonly CooldownService _cooldownService;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<CallbackController> _logger;

    public CallbackController(
        IEnumerable<IPlatformConnector> platforms,
        NumberAllocator allocator,
        CooldownService cooldownService,
        IServiceScopeFactory scopeFactory,
        ILogger<CallbackController> logger)
    {
        _platforms = platforms;
        _allocator = allocator;
        _cooldownService = cooldownService;
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    // OnlineSIM callbacks
    [HttpPost("onlinesim/get-number")]
    public async Task<ActionResult> OnlineSimGetNumber([FromBody] GetNumberCallback callback)
    {
        // The connector is picked by PlatformName and cast to OnlineSimConnector. If no registered
        // connector has that name, or it is another type, the cast yields null and the request
        // gets 503.
        var connector = _platforms.FirstOrDefault(p => p.PlatformName == "onlinesim") as OnlineSimConnector;
        if (connector is null)
        {
            return StatusCode(503, new { error = "OnlineSIM connector unavailable" });
        }

        // For example, "7900" and "+7900" both become "+7900", so one phone always maps to one
        // stored key.
        callback.Number = "+" + callback.Number.TrimStart('+'); // OnlineSIM присылает номер без "+", в БД и локах он +E.164
        var result = await connector.HandleGetNumberCallbackAsync(callback);

        if (result.Accepted)
        {
            // The order row is written before the SIM is locked. A rejected request writes nothing
            // and still answers HTTP 200, with the reason in the body.
            await RecordOrderAsync("onlinesim", callback.Number, callback.Service, callback.OrderId);
            await LockSimCardAsync(callback.Number, "onlinesim");
            return Ok(new { status = "ok" });
        }

        return Ok(new { status = "error", reason = result.RejectReason });
    }

    [HttpPost("onlinesim/complete")]
    public async Task<ActionResult> OnlineSimComplete([FromBody] OrderCompleteCallback callback)
    {
        // The same "+" normalization as in get-number, so the lookup matches the phone stored by
        // RecordOrderAsync.
        await CompleteOrderAsync("onlinesim", "+" + callback.Number.TrimStart('+'), OrderStatus.Completed);
        return Ok(new { status = "ok" });
    }

    [HttpPost("onlinesim/cancel")]
    public async Task<ActionResult> OnlineSimCancel([FromBody] OrderCompleteCallback callback)
    {
        await CompleteOrderAsync("onlinesim", "+" + callback.Number.TrimStart('+'), OrderStatus.Cancelled);
        return Ok(new { status = "ok" });
    }

    // SimAggregator callbacks
    [HttpPost("simaggregator/get-number")]
    public async Task<ActionResult> SimAggregatorGetNumber([FromBody] PlatformNumberCallback callback)
    {
        // The phone is passed on as received, without "+" normalization, so orders and SIM lookups
        // for this platform use whatever form it sends.
        var result = await _allocator.HandleNumberRequestAsync(new NumberRequest
        {
            Platform = "simaggregator",
            Phone = callback.Phone,
            Service = callback.Service,
            OrderId = callback.OrderId
        });

        if (result.Accepted)
        {
            await RecordOrderAsync("simaggregator", callback.Phone, callback.Service, callback.OrderId);
            await LockSimCardAsync(callback.Phone, "simaggregator");
            return Ok(new { status = "ok" });
        }

        // A rejection is reported as "busy" with HTTP 200, unlike OnlineSIM's "error".
        return Ok(new { status = "busy", reason = result.RejectReason });
    }

    [HttpPost("simaggregator/complete")]
    public async Task<ActionResult> SimAggregatorComplete([FromBody] PlatformCompleteCallback callback)
    {
        // Only the exact, case-sensitive string "cancel" cancels the order. Any other value,
        // including the default "complete" when Action is omitted, completes it.
        var status = callback.Action == "cancel" ? OrderStatus.Cancelled : OrderStatus.Completed;
        await CompleteOrderAsync("simaggregator", callback.Phone, status);
        return Ok(new { status = "ok" });
    }

    // HeroSMS callbacks
    [HttpPost("herosms/get-number")]
    public async Task<ActionResult> HeroSmsGetNumber([FromBody] PlatformNumberCallback callback)
    {
        // Same flow as SimAggregator, differing only in the platform name used for the allocator,
        // the order and the lock.
        var result = await _allocator.HandleNumberRequestAsync(new NumberRequest
        {
            Platform = "herosms",
            Phone = callback.Phone,
            Service = callback.Service,
            OrderId = callback.OrderId
        });

        if (result.Accepted)
        {
            await RecordOrderAsync("herosms", callback.Phone, callback.Service, callback.OrderId);
            await LockSimCardAsync(callback.Phone, "herosms");
            return Ok(new { status = "ok" });
        }

        return Ok(new { status = "busy", reason = result.RejectReason });
    }

    [HttpPost("herosms/complete")]
    public async Task<ActionResult> HeroSmsComplete([FromBody] PlatformCompleteCallback callback)
    {
        var status = callback.Action == "cancel" ? OrderStatus.Cancelled : OrderStatus.Completed;
        await CompleteOrderAsync("herosms", callback.Phone, status);
        return Ok(new { status = "ok" });
    }

    // Common order recording
    private async Task RecordOrderAsync(string platform, string phone, string? service, string? orderId)
    {
        // The scope and its DbContext are disposed when the method returns, so no tracked entities
        // outlive this call.
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var order = new PlatformOrder
        {
            Platform = platform,
            Phone = phone,
            Service = service,
            Status = OrderStatus.Active
        };

        db.PlatformOrders.Add(order);
        await db.SaveChangesAsync();

        _logger.LogInformation("Order: {Platform} {Phone} {Service}", platform, phone, service);
    }

    private async Task LockSimCardAsync(string phone, string platform)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // If no SimCard has this phone, nothing is locked and no error is raised, but the order
        // row written just before stays.
        var sim = await db.SimCards.FirstOrDefaultAsync(s => s.Phone == phone);
        if (sim is not null)
        {
            sim.State = NumberState.Locked;
            sim.LockedBy = platform;
            sim.LockedAt = DateTimeOffset.UtcNow;
            sim.UpdatedAt = DateTimeOffset.UtcNow;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Closes at most one order, the newest Active one for this platform and phone. The SIM card is
    /// still released and the allocator lock dropped even when no such order exists.
    /// </summary>
    private async Task CompleteOrderAsync(string platform, string phone, OrderStatus status)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // Find the most recent active order for this phone on this platform
        var order = await db.PlatformOrders
            .Where(o => o.Platform == platform && o.Phone == phone && o.Status == OrderStatus.Active)
            .OrderByDescending(o => o.CreatedAt)
            .FirstOrDefaultAsync();

        // Service is null when no active order was found, and that alone prevents a cooldown
        // below.
        var service = order?.Service;

        if (order is not null)
        {
            order.Status = status;
            order.CompletedAt = DateTimeOffset.UtcNow;
        }

        // Release SIM card back to Active state
        var sim = await db.SimCards.FirstOrDefaultAsync(s => s.Phone == phone);
        // The card is reset to Active whatever state it was in, and whichever platform held the
        // lock.
        if (sim is not null)
        {
            sim.State = NumberState.Active;
            sim.LockedBy = null;
            sim.LockedAt = null;
            sim.UpdatedAt = DateTimeOffset.UtcNow;
        }

        // Release lock and optionally add cooldown
        await _allocator.ReleaseNumberAsync(phone);
        // The allocator lock is released before these changes are saved, and the cooldown is added
        // only after the save returns.
        await db.SaveChangesAsync();

        // For example, a cancel never adds a cooldown, and a completion whose order had a null or
        // empty service adds none either.
        if (status == OrderStatus.Completed && !string.IsNullOrEmpty(service))
        {
            await _cooldownService.AddCooldownAsync(phone, service, platform);
        }

        _logger.LogInformation("Order {Status}: {Platform} {Phone} service={Service}",
            status, platform, phone, service);
    }
}

/// <summary>
/// Body of the OnlineSIM complete and cancel endpoints. Number arrives without "+" and is
/// normalized by the controller.
/// </summary>
public class OrderCompleteCallback
{
    public string Number { get; set; } = string.Empty;
    public string? OrderId { get; set; }
}

public class PlatformNumberCallback
{
    public string Phone { get; set; } = string.Empty;
    public string? Service { get; set; }
    public string? OrderId { get; set; }
}

/// <summary>
/// When Action is absent from the JSON, it keeps the "complete" default, so the order is marked
/// Completed.
/// </summary>
public class PlatformCompleteCallback
{
    public string Phone { get; set; } = string.Empty;
    public string Action { get; set; } = "complete";
}
