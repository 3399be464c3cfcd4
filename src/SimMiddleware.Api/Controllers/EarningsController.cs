using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using SimMiddleware.Core.Platforms;
using SimMiddleware.Infrastructure.Persistence;
using SimMiddleware.Platforms.HeroSms;
using SimMiddleware.Platforms.OnlineSim;
using SimMiddleware.Platforms.SimAggregator;

namespace SimMiddleware.Api.Controllers;

/// <summary>
/// Serves two endpoints over the stored earnings rows. GET reads and aggregates them. POST refresh
/// pulls fresh running totals from the connected platforms and writes them back as "cumulative"
/// rows.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class EarningsController : ControllerBase
{
    /// <summary>
    /// Each action opens its own scope and resolves AppDbContext from it, so the context and its
    /// tracked entities live only for that one call.
    /// </summary>
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Holds every registered connector; the refresh action picks out HeroSMS, SimAggregator and
    /// OnlineSIM by concrete type with OfType and uses the first match of each.
    /// </summary>
    private readonly IEnumerable<IPlatformConnector> _platforms;

    public EarningsController(IServiceScopeFactory scopeFactory, IEnumerable<IPlatformConnector> platforms)
    {
        _scopeFactory = scopeFactory;
        _platforms = platforms;
    }

    /// <summary>
    /// Сводка по earnings, опционально за период (days).
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<EarningsSummary>> GetSummary([FromQuery] int? days = null)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        var query = db.Earnings.AsQueryable();

        if (days.HasValue)
        {
            // For example, days=7 keeps only rows created in the last seven days; without days
            // every row is loaded.
            var since = DateTimeOffset.UtcNow.AddDays(-days.Value);
            query = query.Where(e => e.CreatedAt >= since);
        }

        // The rows are loaded into memory here, so the phone filtering and all grouping below run
        // as LINQ to Objects rather than in the database.
        var earnings = await query.ToListAsync();

        // Фильтруем только по текущим SIM и исключаем служебные записи (__account__)
        var currentPhones = await db.SimCards.Where(s => s.Phone != null && s.Phone != "+5400000000").Select(s => s.Phone!).ToListAsync();
        var currentPhoneSet = currentPhones.ToHashSet();
        // Drops rows whose phone starts with "__", such as the OnlineSIM "__account__" row, and
        // keeps only phones that still belong to a SimCard, so the account-level OnlineSIM income
        // never reaches this summary.
        var filtered = earnings.Where(e => !e.Phone.StartsWith("__") && currentPhoneSet.Contains(e.Phone)).ToList();

        // Rows with service "cumulative" hold a running total per SIM and platform; every other
        // row counts as one transaction.
        var cumulativeEarnings = filtered.Where(e => e.Service == "cumulative").ToList();
        var transactions = filtered.Where(e => e.Service != "cumulative").ToList();

        var totalActivations = transactions.Count;
        // The total comes only from cumulative rows; transaction amounts feed counts and averages
        // but are not added here.
        var totalAmount = cumulativeEarnings.Sum(e => e.Amount);
        // With transactions 2.00 and 4.00 the average is 3.00. With no transactions and cumulative
        // rows 10, 5 and 0 it is 15 / 2 = 7.50, because only positive rows are counted as the
        // divisor.
        var avgCheck = totalActivations > 0
            ? transactions.Average(e => e.Amount)
            : cumulativeEarnings.Count(e => e.Amount > 0) > 0
                ? totalAmount / cumulativeEarnings.Count(e => e.Amount > 0)
                : 0;

        // One entry per platform that has cumulative rows; a platform with transactions but no
        // cumulative row gets no entry. Activations and average come from that platform's
        // transactions when any exist, otherwise from the count of positive cumulative rows.
        var byPlatform = cumulativeEarnings
            .GroupBy(e => e.Platform)
            .Select(g =>
            {
                // Rescans the full transaction list for every platform group.
                var periodAmounts = transactions.Where(e => e.Platform == g.Key).ToList();
                    var acts = g.Count(e => e.Amount > 0);
                    var amt = g.Sum(e => e.Amount);
                    return new PlatformEarnings
                    {
                        Platform = g.Key,
                        Activations = periodAmounts.Count > 0 ? periodAmounts.Count : acts,
                        Amount = amt,
                        AverageCheck = periodAmounts.Count > 0
                            ? periodAmounts.Average(e => e.Amount)
                            : acts > 0 ? amt / acts : 0
                    };
            })
            .OrderByDescending(p => p.Amount)
            .ToList();

        // One entry per phone, ordered by amount and capped at 100. With no transactions for a
        // phone, Activations is 1 and AverageCheck equals its whole amount. Platforms maps each
        // platform name to its number of cumulative rows for that phone.
        var bySim = cumulativeEarnings
            .GroupBy(e => e.Phone)
            .Select(g =>
            {
                var simAmounts = transactions.Where(e => e.Phone == g.Key).ToList();
                var amt = g.Sum(e => e.Amount);
                return new SimEarnings
                {
                    Phone = g.Key,
                    Activations = simAmounts.Count > 0 ? simAmounts.Count : 1,
                    Amount = amt,
                    AverageCheck = simAmounts.Count > 0 ? simAmounts.Average(e => e.Amount) : amt,
                    Platforms = g.GroupBy(pg => pg.Platform).ToDictionary(pg => pg.Key, pg => pg.Count())
                };
            })
            .OrderByDescending(s => s.Amount)
            .Take(100)
            .ToList();

        return new EarningsSummary
        {
            TotalActivations = totalActivations,
            TotalAmount = totalAmount,
            AverageCheck = avgCheck,
            ByPlatform = byPlatform,
            BySim = bySim
        };
    }

    /// <summary>
    /// Обновить заработок со всех платформ.
    /// Удаляет дубли «каждый день = кумулятивный» и записывает реальные накопленные суммы.
    /// </summary>
    [HttpPost("refresh")]
    public async Task<ActionResult<EarningsRefreshResult>> RefreshAllEarnings(CancellationToken ct)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

        // These accumulate what the platforms reported, which can exceed what is actually written,
        // since the upsert skips phones without a SimCard.
        var totalUpdated = 0;
        var totalAmount = 0m;
        var messages = new List<string>();

        // --- HeroSMS ---
        var heroSms = _platforms.OfType<HeroSmsConnector>().FirstOrDefault();
        if (heroSms is not null && heroSms.IsConnected)
        {
            // Маппинг: числовой ID (ulong) → оригинальный phone_number (с "+")
            var currentPhones = await db.SimCards.Where(s => s.Phone != null).Select(s => s.Phone!).ToListAsync(ct);
            var bindingIdMap = new Dictionary<ulong, string>();
            foreach (var p in currentPhones)
            {
                // A phone such as "+100" becomes key 100 mapped back to "+100". Strings that are
                // not all digits after the "+" are skipped. TryAdd keeps the first phone when two
                // strings give the same number, e.g. "+100" and "100".
                var digits = p.TrimStart('+');
                if (ulong.TryParse(digits, out var bindingId))
                    bindingIdMap.TryAdd(bindingId, p);
            }

            // When no phone parses, HeroSMS adds no status message at all.
            if (bindingIdMap.Count > 0)
            {
                var perSimEarnings = await heroSms.RequestPerSimEarningsAsync(bindingIdMap, ct);

                // Удаляем дубликаты «каждый день = кумулятивный» — только когда пришли свежие суммы
                var allHeroEarnings = await db.Earnings
                    .Where(e => e.Platform == "herosms" && e.Service == "cumulative" && e.Amount > 0)
                    .ToListAsync(ct);
                // Only positive cumulative HeroSMS rows are removed, and only if the platform
                // returned at least one amount. Zero-amount rows survive, and the upsert then
                // overwrites them where the phone matches.
                if (allHeroEarnings.Count > 0 && perSimEarnings.Count > 0)
                    db.Earnings.RemoveRange(allHeroEarnings);
                await db.SaveChangesAsync(ct); // иначе upsert ниже найдёт удалённую запись и она пропадёт

                // Upsert: обновляем кумулятивный earnings (уже удалены старые дубли)
                await UpsertEarningsAsync(db, perSimEarnings, "herosms", ct);
                totalUpdated += perSimEarnings.Count;
                totalAmount += perSimEarnings.Values.Sum();
                messages.Add($"HeroSMS: {perSimEarnings.Count} SIM, ${perSimEarnings.Values.Sum():F2}");
            }
        }
        else
        {
            messages.Add("HeroSMS: не подключен");
        }

        // --- SimAggregator ---
        var sa = _platforms.OfType<SimAggregatorConnector>().FirstOrDefault();
            // A null and an empty result are treated alike and leave the stored SimAggregator rows
            // untouched.
            if (sa is not null && sa.IsConnected)
            {
                var cloudEarnings = await sa.GetCloudEarningsAsync(ct);
                if (cloudEarnings is not null && cloudEarnings.Count > 0)
                {
                    await UpsertEarningsAsync(db, cloudEarnings, "simaggregator", ct);
                    totalUpdated += cloudEarnings.Count;
                    totalAmount += cloudEarnings.Values.Sum();
                    messages.Add($"SA: {cloudEarnings.Count} SIM, ${cloudEarnings.Values.Sum():F2}");
                }
                else
                {
                    messages.Add("SA: нет earnings");
                }
            }
        else
        {
            messages.Add("SA: не подключен");
        }

        // --- OnlineSIM ---
        var onlineSim = _platforms.OfType<OnlineSimConnector>().FirstOrDefault();
        if (onlineSim is not null && onlineSim.IsConnected)
        {
            var totalIncome = await onlineSim.GetTotalIncomeUsdAsync(ct);
            // A zero or negative income writes nothing, so the stored account row keeps its
            // previous amount.
            if (totalIncome > 0)
            {
                // OnlineSIM is stored as a single account-wide row under "__account__" with no
                // SimCardId, rather than per SIM.
                var existing = await db.Earnings.FirstOrDefaultAsync(e => e.Platform == "onlinesim" && e.Service == "cumulative" && e.Phone == "__account__", ct);
                if (existing is not null)
                {
                    existing.Amount = totalIncome;
                    existing.UpdatedAt = DateTimeOffset.UtcNow;
                }
                else
                {
                    db.Earnings.Add(new SimMiddleware.Core.Domain.Earning
                    {
                        Phone = "__account__",
                        Platform = "onlinesim",
                        Service = "cumulative",
                        Amount = totalIncome,
                        CreatedAt = DateTimeOffset.UtcNow
                    });
                }
                totalUpdated++;
                totalAmount += totalIncome;
                messages.Add($"OnlineSIM: ${totalIncome:F2} (total income)");
            }
            else
            {
                messages.Add("OnlineSIM: нет income");
            }
        }
        else
        {
            messages.Add("OnlineSIM: не подключен");
        }

        // This one save commits the SimAggregator and OnlineSIM changes and the HeroSMS upserts.
        // The HeroSMS deletions were already committed by the earlier save, so a failure here
        // leaves them deleted without their replacements.
        await db.SaveChangesAsync(ct);

        return Ok(new EarningsRefreshResult
        {
            Count = totalUpdated,
            Total = totalAmount,
            Message = string.Join(" | ", messages)
        });
    }

    /// <summary>
    /// Overwrites rather than adds to the amount, because the incoming values are running totals.
    /// Only change tracking happens here; the caller must call SaveChangesAsync. Phones without a
    /// SimCard are silently dropped.
    /// </summary>
    private static async Task UpsertEarningsAsync(AppDbContext db, Dictionary<string, decimal> earnings, string platform, CancellationToken ct)
    {
        // Фильтруем несуществующие SIM
        var currentPhones = await db.SimCards.Where(s => s.Phone != null).Select(s => s.Phone!).ToListAsync(ct);
        var currentPhoneSet = currentPhones.ToHashSet();

        foreach (var (phone, amount) in earnings)
        {
            if (!currentPhoneSet.Contains(phone)) continue;

            // This runs one database query per phone. It finds only saved rows, which is why
            // HeroSMS saves its deletions before calling in.
            var existing = await db.Earnings.FirstOrDefaultAsync(e => e.Phone == phone && e.Platform == platform && e.Service == "cumulative", ct);
            if (existing is not null)
            {
                existing.Amount = amount;
                existing.UpdatedAt = DateTimeOffset.UtcNow;
            }
            else
            {
                // Looks the SimCard up again only to link its Id on the new row.
                var sim = await db.SimCards.FirstOrDefaultAsync(s => s.Phone == phone, ct);
                db.Earnings.Add(new SimMiddleware.Core.Domain.Earning
                {
                    SimCardId = sim?.Id,
                    Phone = phone,
                    Platform = platform,
                    Service = "cumulative",
                    Amount = amount,
                    CreatedAt = DateTimeOffset.UtcNow
                });
            }
        }
    }
}

/// <summary>
/// Response of the summary endpoint. ByPlatform and BySim default to empty lists, so they serialise
/// as [] rather than null.
/// </summary>
public class EarningsSummary
{
    public int TotalActivations { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AverageCheck { get; set; }
    public List<PlatformEarnings> ByPlatform { get; set; } = new();
    public List<SimEarnings> BySim { get; set; } = new();
}

public class PlatformEarnings
{
    public string Platform { get; set; } = string.Empty;
    public int Activations { get; set; }
    public decimal Amount { get; set; }
    public decimal AverageCheck { get; set; }
}

public class SimEarnings
{
    public string Phone { get; set; } = string.Empty;
    public int Activations { get; set; }
    public decimal Amount { get; set; }
    public decimal AverageCheck { get; set; }
    /// <summary>
    /// Maps each platform name to the number of cumulative rows this phone has on it.
    /// </summary>
    public Dictionary<string, int> Platforms { get; set; } = new();
}

/// <summary>
/// Count and Total sum the figures the platforms reported. Message joins each platform's status
/// text with " | ".
/// </summary>
public class EarningsRefreshResult
{
    public int Count { get; set; }
    public decimal Total { get; set; }
    public string Message { get; set; } = string.Empty;
}
