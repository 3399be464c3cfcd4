namespace SimMiddleware.Core.Domain;

/// <summary>Запись аудита: действие над сущностью, детали в JSON.</summary>
public class AuditLog
{
    public int Id { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Null when the action has no details. Otherwise JSON text, not parsed here.
    /// </summary>
    public string? Details { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
