using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SimMiddleware.Core.Domain;

namespace SimMiddleware.Infrastructure.Persistence;

/// <summary>
/// База SQLite. DateTimeOffset хранится одним числом (DateTimeOffsetToBinaryConverter: тики со смещением в младших битах;
/// даты пишутся в UTC, поэтому числа сортируются по времени),
/// чтобы сравнения и ORDER BY по датам выполнялись в самой БД; DateTimeOffset.UtcNow в запросе — параметр.
/// </summary>
public class AppDbContext : DbContext
{
    /// <summary>
    /// Matched by property name on any entity, and only for inserts.
    /// </summary>
    private static readonly string[] InsertTimestamps = ["CreatedAt", "UpdatedAt", "BannedAt", "ReceivedAt"];

    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    public DbSet<SimCard> SimCards => Set<SimCard>();
    public DbSet<SmsMessage> SmsMessages => Set<SmsMessage>();
    public DbSet<Ban> Bans => Set<Ban>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<PlatformOrder> PlatformOrders => Set<PlatformOrder>();
    public DbSet<Earning> Earnings => Set<Earning>();
    public DbSet<ServiceCooldown> ServiceCooldowns => Set<ServiceCooldown>();

    protected override void OnConfiguring(DbContextOptionsBuilder options)
    {
        // This runs in addition to the options from DI. It makes DateTimeOffset.UtcNow in queries
        // a parameter.
        options.ReplaceService<IEvaluatableExpressionFilter, ClientClockExpressionFilter>();
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder builder)
    {
        builder.Properties<DateTimeOffset>().HaveConversion<DateTimeOffsetToBinaryConverter>();
        // Nullable dates get the same converter, so optional dates also compare in SQL.
        builder.Properties<DateTimeOffset?>().HaveConversion<DateTimeOffsetToBinaryConverter>();
    }

    /// <summary>Незаданные при вставке метки времени получают время вставки.</summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in ChangeTracker.Entries().Where(e => e.State == EntityState.Added))
        {
            foreach (var property in entry.Properties.Where(p => InsertTimestamps.Contains(p.Metadata.Name)))
            {
                // Only a non-nullable DateTimeOffset left at default is filled. A null stays null
                // and an explicit value is kept.
                if (property.CurrentValue is DateTimeOffset value && value == default)
                    property.CurrentValue = now;
            }
        }
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, ct);
    }
}

/// <summary>DateTimeOffset.UtcNow вычисляется на клиенте и уходит в SQL параметром (через конвертер).</summary>
internal class ClientClockExpressionFilter : RelationalEvaluatableExpressionFilter
{
    public ClientClockExpressionFilter(
        EvaluatableExpressionFilterDependencies dependencies,
        RelationalEvaluatableExpressionFilterDependencies relationalDependencies)
        : base(dependencies, relationalDependencies) { }

    /// <summary>
    /// The base filter keeps UtcNow for server-side translation. Returning true evaluates it on the
    /// client as a parameter, which passes through the binary converter and compares with the
    /// stored numbers.
    /// </summary>
    public override bool IsEvaluatableExpression(Expression expression, IModel model) =>
        expression is MemberExpression { Member.Name: nameof(DateTimeOffset.UtcNow) } member
            && member.Member.DeclaringType == typeof(DateTimeOffset)
        || base.IsEvaluatableExpression(expression, model);
}
