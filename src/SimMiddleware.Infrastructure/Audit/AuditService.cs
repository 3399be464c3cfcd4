using System.Text.Json;
using SimMiddleware.Core.Domain;
using SimMiddleware.Infrastructure.Persistence;

namespace SimMiddleware.Infrastructure.Audit;

/// <summary>Журнал аудита: действия над сущностями с деталями в JSON.</summary>
public class AuditService
{
    private readonly AppDbContext _db;

    public AuditService(AppDbContext db) { _db = db; }

    public async Task LogBanAsync(int banId, string action, object details)
    {
        // Details are serialized by their runtime type, so anonymous objects keep their fields.
        _db.AuditLogs.Add(new AuditLog
        {
            EntityType = "Ban",
            EntityId = banId.ToString(),
            Action = action,
            Details = JsonSerializer.Serialize(details)
        });
        // This saves every pending change of this context, not only the audit row.
        await _db.SaveChangesAsync();
    }
}
