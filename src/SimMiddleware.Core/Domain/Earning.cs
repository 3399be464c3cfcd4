namespace SimMiddleware.Core.Domain;

/// <summary>Заработок по номеру: Service = "cumulative" — накопленная сумма, иначе — разовая операция.</summary>
public class Earning
{
    public int Id { get; set; }
    /// <summary>
    /// Nullable, unlike Phone, so an earning can be kept by phone alone without a linked card.
    /// </summary>
    public int? SimCardId { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string? Service { get; set; }
    public decimal Amount { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? UpdatedAt { get; set; }
}
