using SimMiddleware.Core.Parsers;

namespace SimMiddleware.Tests;

/// <summary>
/// Векторы собраны вручную по 3GPP TS 23.040 / 23.038. Общие поля:
/// отправитель +5491123456789: 0D (13 цифр) 91 (международный) 45 19 21 43 65 87 F9 (полуоктеты наоборот, F — заполнитель);
/// SCTS 2024-05-17 14:30:05: 42 50 71 41 03 50 + пояс (четверти часа, полуоктеты наоборот, бит 0x08 — минус):
/// -03:00 = 12 четвертей → 0x21 | 0x08 = 29; +03:00 → 21.
/// </summary>
public class PduCodecTests
{
    // SMSC 08 91 45 19 01 00 00 00 F1 (+5491100000001) | 04 SMS-DELIVER | отправитель | PID 00 | DCS 00 (7-bit)
    // | SCTS ..29 | UDL 0A (10 септетов) | "hellohello" упакован: E8 32 9B FD 46 97 D9 EC 37
    private const string Gsm7WithSmsc =
        "0891451901000000F1" + "04" + "0D91451921436587F9" + "00" + "00" + "42507141035029" + "0A" + "E8329BFD4697D9EC37";

    [Fact]
    public void Gsm7_WithSmsc_InternationalSender_ZoneKept()
    {
        // The decoder returns null for anything that is not a valid SMS-DELIVER, hence the '!'.
        var sms = PduCodec.DecodeSmsDeliver(Gsm7WithSmsc)!;

        Assert.Equal("+5491123456789", sms.Sender);
        Assert.Equal("hellohello", sms.Text);
        // The SCTS zone is kept as the offset, not converted to UTC.
        Assert.Equal(new DateTimeOffset(2024, 5, 17, 14, 30, 5, TimeSpan.FromHours(-3)), sms.Timestamp);
    }

    [Fact]
    public void Ucs2_WithoutSmsc_NationalSender()
    {
        // без SMSC: 04 | 0A 81 (10 цифр, неизвестный тип) 90 18 21 43 65 = 0981123456 | PID 00 | DCS 08 (UCS2)
        // | SCTS ..21 | UDL 0C (12 октетов) | "Привет" UTF-16BE: 041F 0440 0438 0432 0435 0442
        var sms = PduCodec.DecodeSmsDeliver(
            "04" + "0A819018214365" + "00" + "08" + "42507141035021" + "0C" + "041F04400438043204350442")!;

        Assert.Equal("0981123456", sms.Sender);
        Assert.Equal("Привет", sms.Text);
        Assert.Equal(TimeSpan.FromHours(3), sms.Timestamp.Offset);
    }

    [Fact]
    public void AlphanumericSender()
    {
        // SMSC 00 (по умолчанию) | 04 | 09 D0: 9 полуоктетов, буквенно-цифровой; "Claro" = септеты 43 6C 61 72 6F,
        // упакованы 43 76 58 FE 06 | PID 00 | DCS 00 | SCTS | UDL 02 | "Hi": 48 69 → C8 34
        var sms = PduCodec.DecodeSmsDeliver(
            "00" + "04" + "09D0437658FE06" + "00" + "00" + "42507141035021" + "02" + "C834")!;

        Assert.Equal("Claro", sms.Sender);
        Assert.Equal("Hi", sms.Text);
    }

    [Fact]
    public void UserDataHeader_SkippedWithFillBit_ExtensionTable()
    {
        // 44 = SMS-DELIVER + UDHI | UDL 0D = 7 септетов заголовка (6 октетов + 1 бит-заполнитель) + 6 септетов текста
        // UDH 05 00 03 A5 02 01 (часть 1 из 2); текст "{ok}" = 1B 28, 6F, 6B, 1B 29 с бита 49: 36 A8 F7 7A 93 02
        var sms = PduCodec.DecodeSmsDeliver(
            "00" + "44" + "0D91451921436587F9" + "00" + "00" + "42507141035029" + "0D" + "050003A5020136A8F77A9302")!;

        Assert.Equal("{ok}", sms.Text);
    }

    [Theory]
    [InlineData("OK")]
    [InlineData(Gsm7WithSmsc + "00")] // длина данных не совпадает с UDL
    [InlineData("0001000381" + "46F6" + "0000" + "06" + "CE6AB3287D02")] // SMS-SUBMIT, а не DELIVER
    public void NotAnSmsDeliver_ReturnsNull(string hex)
    {
        Assert.Null(PduCodec.DecodeSmsDeliver(hex));
    }

    [Fact]
    public void SmsSubmit_Gsm7ToShortCode()
    {
        // SMSC 00 | 01 SMS-SUBMIT без срока | MR 00 | 03 81 46 F6 (646) | PID 00 | DCS 00 | UDL 06
        // | "NUMERO": 4E 55 4D 45 52 4F → CE 6A B3 28 7D 02; TPDU = 15 октетов
        var (pdu, length) = PduCodec.EncodeSmsSubmit("646", "NUMERO");

        Assert.Equal("00" + "01" + "00" + "0381" + "46F6" + "00" + "00" + "06" + "CE6AB3287D02", pdu);
        // The hex is 16 octets. The length excludes the leading SMSC octet, as AT+CMGS expects: 16
        // − 1 = 15.
        Assert.Equal(15, length);
    }
}
