/*
 * Persisted ban of a SIM card, linked through SimCardId and the SimCard navigation, with an
 * optional service, reason and expiry time.
 */
namespace SimMiddleware.Core.Domain;

/// <summary>Бан SIM-карты на платформе (Platform = null — на всех).</summary>
public class Ban
{
    public int Id { get; set; }
    public int SimCardId { get; set; }
    public SimCard? SimCard { get; set; }
    public string? Platform { get; set; }
    public string? Service { get; set; }
    public string? Reason { get; set; }
    public DateTimeOffset BannedAt { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
}
