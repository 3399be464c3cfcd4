/*
 * Persisted phone and service cooldown; CooldownService sets ExpiresAt 24 hours ahead and deletes
 * rows once ExpiresAt has passed.
 */
namespace SimMiddleware.Core.Domain;

/// <summary>Кулдаун номера для сервиса после завершённого заказа.</summary>
public class ServiceCooldown
{
    public int Id { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string Service { get; set; } = string.Empty;
    public string? Platform { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
}
