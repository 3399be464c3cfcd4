using SimMiddleware.Core.Domain;

namespace SimMiddleware.Core.Modems;

/// <summary>Идентификация модема и его SIM-карты, прочитанная при инициализации порта.</summary>
public class ModemInfo
{
    public string ComPort { get; init; } = string.Empty;
    public string? Imei { get; init; }
    public string? Imsi { get; init; }
    public string? Iccid { get; init; }
    /// <summary>
    /// Settable because the SMS request can fill the phone after initialization.
    /// </summary>
    public string? Phone { get; set; }
    public string Operator { get; init; } = string.Empty;
    /// <summary>ISO-код страны по MCC из IMSI ("AR", "PY", ...).</summary>
    public string? Country { get; init; }
    public int? SignalDbm { get; init; }
    /// <summary>Модем без номера — Inactive; воркер переводит Inactive с номером во Fresh.</summary>
    public NumberState State { get; set; } = NumberState.Inactive;
}

/// <summary>Уведомление о новом SMS (+CMTI): номер ячейки в памяти SIM.</summary>
public record SmsIndication(int Index);
