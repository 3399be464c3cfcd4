using System.Text.RegularExpressions;

namespace SimMiddleware.Core.Modems;

/// <summary>Разбор ответов AT-команд модема.</summary>
public static partial class AtParser
{
    /// <summary>Уровень сигнала из +CSQ: rssi → -113 + 2·rssi дБм; 99 — неизвестно.</summary>
    public static int? ParseSignalDbm(string? response)
    {
        var match = CsqRegex().Match(response ?? string.Empty);
        if (!match.Success) return null;
        var rssi = int.Parse(match.Groups[1].Value);
        // Example: rssi 20 → -113 + 40 = -73 dBm. 99 and any value above 31 give null.
        return rssi is >= 0 and <= 31 ? -113 + 2 * rssi : null;
    }

    /// <summary>Номер ячейки из +CMTI: "SM",&lt;index&gt;.</summary>
    public static int? ParseCmtiIndex(string line)
    {
        var match = CmtiRegex().Match(line);
        return match.Success ? int.Parse(match.Groups[1].Value) : null;
    }

    /// <summary>Первая группа из minLength..maxLength цифр подряд (IMEI, IMSI, ICCID).</summary>
    public static string? FirstDigits(string? response, int minLength, int maxLength)
    {
        // The lookarounds reject a run inside longer digits, so a 19-digit run never yields a
        // 15-digit IMSI. Doubled braces produce {min,max}.
        var match = Regex.Match(response ?? string.Empty, $@"(?<!\d)\d{{{minLength},{maxLength}}}(?!\d)");
        return match.Success ? match.Value : null;
    }

    /// <summary>Имя оператора из +COPS: 0,0,"Имя",7.</summary>
    public static string? ParseOperatorName(string? response)
    {
        var match = CopsRegex().Match(response ?? string.Empty);
        // An empty quoted name returns null so the caller falls back to the operator table.
        return match.Success && match.Groups[1].Value.Length > 0 ? match.Groups[1].Value : null;
    }

    /// <summary>
    /// Номер телефона в ответе +CNUM / +CPBR, строке +CUSD или тексте SMS, приведённый к +E.164
    /// по стране из IMSI. null — номера нет.
    /// </summary>
    public static string? FindPhone(string? text, string? imsi) =>
        PhoneRegex().Matches(text ?? string.Empty)
            .Select(m => OperatorTable.NormalizePhone(m.Value, imsi))
            .FirstOrDefault(p => p != null);

    [GeneratedRegex(@"\+CSQ:\s*(\d+)")]
    private static partial Regex CsqRegex();

    [GeneratedRegex(@"\+CMTI:\s*""\w*""\s*,\s*(\d+)")]
    private static partial Regex CmtiRegex();

    [GeneratedRegex(@"\+COPS:\s*\d+\s*,\s*\d+\s*,\s*""([^""]*)""")]
    private static partial Regex CopsRegex();

    /// <summary>
    /// 9 to 19 characters: optional '+', a digit, 7–17 digits, spaces or hyphens, then a digit.
    /// Candidates that fail normalization are skipped.
    /// </summary>
    [GeneratedRegex(@"\+?\d[\d \-]{7,17}\d")]
    private static partial Regex PhoneRegex();
}
