namespace SimMiddleware.Core.Modems;

/// <summary>Коды оператора для детекции номера: USSD, альтернативный USSD и SMS-запрос на короткий номер.</summary>
public record OperatorCodes(string[] MccMnc, string Name, string Ussd, string AltUssd, string SmsNumber, string SmsText);

/// <summary>Справочник операторов (по MCC+MNC из IMSI) и стран (по MCC).</summary>
public static class OperatorTable
{
    /// <summary>
    /// The first entry whose MCC+MNC starts the IMSI wins, so entries are checked in array order.
    /// </summary>
    private static readonly OperatorCodes[] Operators =
    [
        new(["722310", "722320", "722330"], "Claro AR", "*646#", "*#111#", "646", "NUMERO"),
        new(["722010", "722070"], "Movistar AR", "*133#", "*#150#", "321", "NUMERO"),
        new(["722340", "722341"], "Personal AR", "*150#", "*#111#", "150", "NUMERO"),
        new(["74404"], "Tigo PY", "*555#", "*611#", "555", "NUMERO"),
        new(["74405"], "Personal PY", "*200#", "*150#", "200", "NUMERO"),
        new(["74402"], "Claro PY", "*646#", "*611#", "646", "NUMERO"),
    ];

    /// <summary>MCC → ISO-код, код страны, мобильный префикс после кода страны, длина национального номера.</summary>
    private static readonly Country[] Countries =
    [
        new("722", "AR", "54", "9", 10),
        new("744", "PY", "595", "", 9),
        new("250", "RU", "7", "", 10),
    ];

    /// <summary>Коды оператора по IMSI; null — оператор неизвестен.</summary>
    public static OperatorCodes? Find(string? imsi) =>
        imsi == null ? null : Operators.FirstOrDefault(o => o.MccMnc.Any(imsi.StartsWith));

    /// <summary>ISO-код страны по MCC из IMSI.</summary>
    public static string? CountryIso(string? imsi) => FindCountry(imsi)?.Iso;

    /// <summary>
    /// Номер в формате +E.164: международный (+ или 00) — как есть, национальный — по стране из IMSI
    /// (ведущий 0 снимается, для Аргентины добавляется мобильная 9). null — если номер не приводится.
    /// </summary>
    public static string? NormalizePhone(string raw, string? imsi)
    {
        // Only digits are kept, so spaces, dashes and brackets are dropped: "+54 9 11 1234-5678" →
        // "5491112345678".
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        // International form is a leading "+" or "00". All leading zeros are stripped, and 8–15
        // digits are accepted.
        if (raw.TrimStart().StartsWith('+') || digits.StartsWith("00"))
        {
            digits = digits.TrimStart('0');
            return digits.Length is >= 8 and <= 15 ? "+" + digits : null;
        }

        // The local form needs the country from the IMSI MCC. A null IMSI or an unknown MCC gives
        // null.
        var country = FindCountry(imsi);
        if (country == null) return null;
        // AR example: "011 1234 5678" → "1112345678" (10 digits), then "9" is added →
        // "+5491112345678". PY: "0981 123456" → "+595981123456".
        digits = digits.StartsWith(country.CallingCode) ? digits[country.CallingCode.Length..] : digits.TrimStart('0');
        // Only a bare national number gets the mobile prefix. Otherwise the digits must already be
        // prefix plus national length.
        if (digits.Length == country.NationalLength) digits = country.MobilePrefix + digits;
        return digits.Length == country.MobilePrefix.Length + country.NationalLength
            ? "+" + country.CallingCode + digits
            : null;
    }

    private static Country? FindCountry(string? imsi) =>
        imsi == null ? null : Countries.FirstOrDefault(c => imsi.StartsWith(c.Mcc));

    private record Country(string Mcc, string Iso, string CallingCode, string MobilePrefix, int NationalLength);
}
