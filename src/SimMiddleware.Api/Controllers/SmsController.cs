/*
 * Serves read-only HTTP endpoints over stored incoming SMS messages: a filtered, paged list, a
 * single lookup by id, and counters for the current UTC day. Each action queries the SmsMessages
 * set of the injected AppDbContext directly, and the stats action returns them as SmsStatsDto.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SimMiddleware.Core.Domain;
using SimMiddleware.Infrastructure.Persistence;

namespace SimMiddleware.Api.Controllers;

/// <summary>
/// Грід входящих SMS.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class SmsController : ControllerBase
{
    private readonly AppDbContext _db;

    public SmsController(AppDbContext db)
    {
        _db = db;
    }

    /// <summary>Список SMS з фільтрами. Свіжі — зверху.</summary>
    [HttpGet]
    public async Task<ActionResult<List<SmsMessage>>> GetAll(
        [FromQuery] string? phone = null,
        [FromQuery] string? status = null,
        [FromQuery] int skip = 0,
        [FromQuery] int take = 200)
    {
        var query = _db.SmsMessages.AsQueryable();

        // The phone text matches as a substring of either Phone or Sender, and Sender is checked
        // for null first.
        if (!string.IsNullOrEmpty(phone))
            query = query.Where(s => s.Phone.Contains(phone) || (s.Sender != null && s.Sender.Contains(phone)));

        // Status parses case-insensitively, and a value that fails to parse adds no filter instead
        // of returning an error.
        if (!string.IsNullOrEmpty(status) && Enum.TryParse<SmsStatus>(status, true, out var st))
            query = query.Where(s => s.Status == st);

        // Sorting before Skip and Take makes paging run newest first, so skip=200 with take=200
        // returns the 201st to 400th newest messages.
        var list = await query
            .OrderByDescending(s => s.ReceivedAt)
            .Skip(skip)
            .Take(take)
            .ToListAsync();

        return list;
    }

    /// <summary>Одна смс по id (для деталь-модалки).</summary>
    [HttpGet("{id:int}")]
    public async Task<ActionResult<SmsMessage>> Get(int id)
    {
        var msg = await _db.SmsMessages.FindAsync(id);
        // A missing id gives 404.
        return msg is null ? NotFound() : msg;
    }

    /// <summary>Лічильники: скільки смс сьогодні (по ReceivedAt.Date), розбивка по статусах, всього.</summary>
    [HttpGet("stats")]
    public async Task<ActionResult<SmsStatsDto>> GetStats()
    {
        // Today starts at UTC midnight, so a message received at 23:30 UTC the previous day is not
        // counted.
        var today = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        var totalToday = await _db.SmsMessages.CountAsync(s => s.ReceivedAt >= today);
        var totalAll = await _db.SmsMessages.CountAsync();

        var grouped = await _db.SmsMessages
            .Where(s => s.ReceivedAt >= today)
            .GroupBy(s => s.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync();

        return new SmsStatsDto
        {
            TotalToday = totalToday,
            TotalAll = totalAll,
            TodayByStatus = grouped.ToDictionary(x => x.Status.ToString(), x => x.Count)
        };
    }
}

public class SmsStatsDto
{
    public int TotalToday { get; set; }
    public int TotalAll { get; set; }
    /// <summary>
    /// Keys are SmsStatus names, and statuses with no messages today are absent rather than zero.
    /// </summary>
    public Dictionary<string, int> TodayByStatus { get; set; } = new();
}
