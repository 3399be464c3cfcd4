/*
 * Persisted SIM card tied to a modem COM port, with the identifiers read from the modem (IMSI,
 * ICCID, IMEI), its phone, operator, country and signal, its NumberState, and who locked it and
 * when.
 */
namespace SimMiddleware.Core.Domain;

/// <summary>SIM-карта в модеме на COM-порту.</summary>
public class SimCard
{
    public int Id { get; set; }
    public string ComPort { get; set; } = string.Empty;
    public string? Imsi { get; set; }
    public string? Iccid { get; set; }
    public string? Imei { get; set; }
    public string? Phone { get; set; }
    public string? Operator { get; set; }
    public string? Country { get; set; }
    public int? SignalDbm { get; set; }
    public NumberState State { get; set; }
    public string? LockedBy { get; set; }
    public DateTimeOffset? LockedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}
