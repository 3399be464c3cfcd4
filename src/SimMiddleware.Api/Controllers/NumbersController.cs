/*
 * Serves read-only HTTP endpoints over stored SIM cards and their SMS messages: a paged list with
 * an optional state filter, a lookup by id, a SIM's latest messages, and summary counts. Each
 * action queries the injected database context directly and returns the entities or a stats
 * object.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SimMiddleware.Core.Domain;
using SimMiddleware.Infrastructure.Persistence;

namespace SimMiddleware.Api.Controllers;

[ApiController]
[Route("api/[controller]")]
public class NumbersController : ControllerBase
{
    private readonly AppDbContext _db;

    public NumbersController(AppDbContext db) { _db = db; }

    [HttpGet]
    public async Task<ActionResult<List<SimCard>>> GetAll(
        [FromQuery] NumberState? state = null,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 100)
    {
        var query = _db.SimCards.AsQueryable();
        // With no state given, SIMs in every state are returned.
        if (state.HasValue) query = query.Where(s => s.State == state.Value);

        // Sorting by ComPort before Skip and Take gives paging a defined order, so skip=100,
        // take=100 returns the second hundred by port.
        var numbers = await query
            .OrderBy(s => s.ComPort)
            .Skip(skip)
            .Take(take)
            .ToListAsync();

        return numbers;
    }

    [HttpGet("{id:int}")]
    public async Task<ActionResult<SimCard>> Get(int id)
    {
        var sim = await _db.SimCards.FindAsync(id);
        // FindAsync yields null when no row has that key, which becomes a 404.
        return sim is null ? NotFound() : sim;
    }

    [HttpGet("{id:int}/sms")]
    public async Task<ActionResult<List<SmsMessage>>> GetSms(
        int id, [FromQuery] int take = 50)
    {
        // An unknown SIM id gives an empty list, not a 404.
        var messages = await _db.SmsMessages
            .Where(s => s.SimCardId == id)
            .OrderByDescending(s => s.ReceivedAt)
            .Take(take)
            .ToListAsync();
        return messages;
    }

    [HttpGet("stats")]
    public async Task<ActionResult<NumberStatsDto>> GetStats()
    {
        var totalSims   = await _db.SimCards.CountAsync();
        var byState     = await _db.SimCards
            .GroupBy(s => s.State)
            .Select(g => new { State = g.Key, Count = g.Count() })
            .ToListAsync();

        // Midnight UTC of the current day, so at 15:00 UTC only messages since 00:00 UTC count.
        var today = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        var smsToday = await _db.SmsMessages
            .Where(s => s.ReceivedAt >= today)
            .CountAsync();

        // States with no SIMs get no key in ByState.
        return new NumberStatsDto
        {
            TotalSims   = totalSims,
            ByState     = byState.ToDictionary(x => x.State.ToString(), x => x.Count),
            SmsToday    = smsToday
        };
    }
}

public class NumberStatsDto
{
    public int TotalSims { get; init; }
    public int SmsToday  { get; init; }
    public Dictionary<string, int> ByState { get; init; } = new();
}
