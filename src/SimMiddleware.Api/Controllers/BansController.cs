/*
 * Exposes HTTP endpoints for recording, listing, looking up, lifting and counting bans on SIM
 * cards, reading and writing through the EF Core context. A ban counts as active when it has no
 * expiry or its expiry lies in the future, and every endpoint applies that rule at the moment it
 * runs. Creating a ban also marks its SIM card as Banned. Deleting a ban returns the card to
 * Active only when no other active ban remains. Creates and deletes are written to the audit
 * service after the database save succeeds.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SimMiddleware.Core.Domain;
using SimMiddleware.Infrastructure.Persistence;
using SimMiddleware.Infrastructure.Audit;

namespace SimMiddleware.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class BansController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly AuditService _audit;

    public BansController(AppDbContext db, AuditService audit)
    {
        _db = db;
        _audit = audit;
    }

    [HttpGet]
    public async Task<ActionResult<List<BanDto>>> GetAll(
        [FromQuery] int? simCardId = null,
        [FromQuery] string? platform = null,
        [FromQuery] bool activeOnly = true)
    {
        // Filters stack, so giving both simCardId and platform returns only bans matching both.
        var q = _db.Bans.Include(b => b.SimCard).AsQueryable();

        if (simCardId.HasValue) q = q.Where(b => b.SimCardId == simCardId.Value);
        if (platform != null) q = q.Where(b => b.Platform == platform);
        if (activeOnly) q = q.Where(b => b.ExpiresAt == null || b.ExpiresAt > DateTimeOffset.UtcNow);

        // Results are newest first and capped at 200, so older matching bans are left out.
        var bans = await q.OrderByDescending(b => b.BannedAt).Take(200).ToListAsync();

        return bans.Select(b => new BanDto
        {
            Id = b.Id,
            SimCardId = b.SimCardId,
            Phone = b.SimCard?.Phone,
            ComPort = b.SimCard?.ComPort,
            Platform = b.Platform,
            Service = b.Service,
            Reason = b.Reason,
            BannedAt = b.BannedAt,
            ExpiresAt = b.ExpiresAt,
            IsActive = !b.ExpiresAt.HasValue || b.ExpiresAt > DateTimeOffset.UtcNow
        }).ToList();
    }

    [HttpPost]
    public async Task<ActionResult<Ban>> Create([FromBody] CreateBanRequest request)
    {
        var sim = await _db.SimCards.FindAsync(request.SimCardId);
        if (sim == null) return NotFound(new { error = "SimCard not found" });

        // A DurationHours of 1.5 sets expiry 90 minutes from now; null leaves ExpiresAt empty,
        // which makes the ban permanent.
        var ban = new Ban
        {
            SimCardId = request.SimCardId,
            Platform = request.Platform,
            Service = request.Service,
            Reason = request.Reason,
            ExpiresAt = request.DurationHours.HasValue
                ? DateTimeOffset.UtcNow.AddHours(request.DurationHours.Value)
                : null
        };

        _db.Bans.Add(ban);

        sim.State = NumberState.Banned;
        sim.UpdatedAt = DateTimeOffset.UtcNow;

        // The new ban and the card's state change are saved in one call, so both are stored or
        // neither is.
        await _db.SaveChangesAsync();

        // Runs after the save so ban.Id holds the stored key rather than the unsaved default.
        await _audit.LogBanAsync(ban.Id, "created", new
        {
            phone = sim.Phone,
            platform = request.Platform,
            reason = request.Reason
        });

        return CreatedAtAction(nameof(Get), new { id = ban.Id }, ban);
    }

    [HttpGet("{id:int}")]
    public async Task<ActionResult<Ban>> Get(int id)
    {
        var ban = await _db.Bans.Include(b => b.SimCard).FirstOrDefaultAsync(b => b.Id == id);
        return ban is null ? NotFound() : ban;
    }

    [HttpDelete("{id:int}")]
    public async Task<ActionResult> Delete(int id)
    {
        var ban = await _db.Bans.Include(b => b.SimCard).FirstOrDefaultAsync(b => b.Id == id);
        if (ban == null) return NotFound();

        _db.Bans.Remove(ban);

        // The card is only reconsidered when it is currently Banned, so any other state is left as
        // it is.
        if (ban.SimCard?.State == NumberState.Banned)
        {
            // The row is only marked for removal and still exists in the database, so this ban is
            // excluded by id.
            var hasOtherActiveBans = await _db.Bans.AnyAsync(b =>
                b.SimCardId == ban.SimCardId && b.Id != id &&
                (b.ExpiresAt == null || b.ExpiresAt > DateTimeOffset.UtcNow));

            if (!hasOtherActiveBans)
            {
                ban.SimCard.State = NumberState.Active;
                ban.SimCard.UpdatedAt = DateTimeOffset.UtcNow;
            }
        }

        await _db.SaveChangesAsync();
        // The removed entity remains readable in memory, which supplies the card id and platform
        // for the audit entry.
        await _audit.LogBanAsync(id, "deleted", new
        {
            simCardId = ban.SimCardId,
            ban.Platform
        });
        return NoContent();
    }

    [HttpPost("by-phone")]
    public async Task<ActionResult<Ban>> CreateByPhone([FromBody] CreateBanByPhoneRequest request)
    {
        // Phone must match exactly, and only the first matching card receives the ban.
        var sim = await _db.SimCards.FirstOrDefaultAsync(s => s.Phone == request.Phone);
        if (sim == null) return NotFound(new { error = "SimCard with this phone not found" });

        var ban = new Ban
        {
            SimCardId = sim.Id,
            Platform = request.Platform,
            Service = request.Service,
            Reason = request.Reason,
            ExpiresAt = request.DurationHours.HasValue
                ? DateTimeOffset.UtcNow.AddHours(request.DurationHours.Value)
                : null
        };

        _db.Bans.Add(ban);

        sim.State = NumberState.Banned;
        sim.UpdatedAt = DateTimeOffset.UtcNow;

        await _db.SaveChangesAsync();

        await _audit.LogBanAsync(ban.Id, "created", new
        {
            phone = request.Phone,
            platform = request.Platform,
            reason = request.Reason
        });

        return CreatedAtAction(nameof(Get), new { id = ban.Id }, ban);
    }

    [HttpGet("stats")]
    public async Task<ActionResult<BanStatsDto>> GetStats()
    {
        // Captured once so the active count and the per-platform breakdown use the same cutoff.
        var now = DateTimeOffset.UtcNow;

        // Includes expired bans, while the two queries after it count active bans only.
        var total = await _db.Bans.CountAsync();
        var active = await _db.Bans.CountAsync(b => b.ExpiresAt == null || b.ExpiresAt > now);

        var byPlatform = await _db.Bans
            .Where(b => b.ExpiresAt == null || b.ExpiresAt > now)
            .GroupBy(b => b.Platform)
            .Select(g => new { Platform = g.Key ?? "unknown", Count = g.Count() })
            .ToListAsync();

        return new BanStatsDto
        {
            TotalBans = total,
            ActiveBans = active,
            ByPlatform = byPlatform.ToDictionary(x => x.Platform, x => x.Count)
        };
    }
}

/// <summary>
/// Body for creating a ban by card id; a missing DurationHours gives a ban with no expiry.
/// </summary>
public class CreateBanRequest
{
    public int SimCardId { get; set; }
    public string? Platform { get; set; }
    public string? Service { get; set; }
    public string? Reason { get; set; }
    public double? DurationHours { get; set; }
}

/// <summary>
/// Same as the id-based request, but the card is found by phone number instead.
/// </summary>
public class CreateBanByPhoneRequest
{
    public string Phone { get; set; } = string.Empty;
    public string? Platform { get; set; }
    public string? Service { get; set; }
    public string? Reason { get; set; }
    public double? DurationHours { get; set; }
}

/// <summary>
/// Flattened ban view whose Phone and ComPort come from the loaded SIM card and are null if none is
/// loaded.
/// </summary>
public class BanDto
{
    public int Id { get; set; }
    public int SimCardId { get; set; }
    public string? Phone { get; set; }
    public string? ComPort { get; set; }
    public string? Platform { get; set; }
    public string? Service { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset BannedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// ByPlatform holds active bans only, so its counts add up to ActiveBans and not TotalBans.
/// </summary>
public class BanStatsDto
{
    public int TotalBans { get; set; }
    public int ActiveBans { get; set; }
    public Dictionary<string, int> ByPlatform { get; set; } = new();
}
