/*
 * Persisted platform order for a phone number, with an optional service, an OrderStatus and an
 * optional completion time.
 */
namespace SimMiddleware.Core.Domain;

/// <summary>Заказ номера платформой.</summary>
public class PlatformOrder
{
    public int Id { get; set; }
    public string Platform { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string? Service { get; set; }
    public OrderStatus Status { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? CompletedAt { get; set; }
}
