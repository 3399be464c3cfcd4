/*
 * Persisted incoming SMS: the phone it arrived on, sender and text, an SmsStatus, the related
 * platform, and the times it was received and sent on.
 */
namespace SimMiddleware.Core.Domain;

/// <summary>Входящее SMS. SimCardId = 0, если SIM-карта не найдена.</summary>
public class SmsMessage
{
    public int Id { get; set; }
    public int SimCardId { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string? Sender { get; set; }
    public string Message { get; set; } = string.Empty;
    public SmsStatus Status { get; set; }
    public string? Platform { get; set; }
    public DateTimeOffset ReceivedAt { get; set; }
    public DateTimeOffset? SentAt { get; set; }
}
