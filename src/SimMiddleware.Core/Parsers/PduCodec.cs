using System.Text;

namespace SimMiddleware.Core.Parsers;

/// <summary>Декодированное входящее SMS (SMS-DELIVER).</summary>
public record DecodedSms(string Sender, string Text, DateTimeOffset Timestamp);

/// <summary>
/// PDU-кодек SMS (3GPP TS 23.040 / 23.038): разбор SMS-DELIVER (GSM 7-bit, 8-bit, UCS2)
/// и сборка SMS-SUBMIT в GSM 7-bit.
/// </summary>
public static class PduCodec
{
    /// <summary>
    /// A character's position in this string is its GSM 7-bit code; 0x1B is ESC.
    /// </summary>
    private const string Gsm7 =
        "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001BÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?" +
        "¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

    /// <summary>Таблица расширения GSM 7-bit (символы после ESC 0x1B).</summary>
    private static readonly Dictionary<int, char> Gsm7Ext = new()
    {
        [0x0A] = '\f', [0x14] = '^', [0x28] = '{', [0x29] = '}', [0x2F] = '\\',
        [0x3C] = '[', [0x3D] = '~', [0x3E] = ']', [0x40] = '|', [0x65] = '€'
    };

    /// <summary>
    /// Декодировать SMS-DELIVER из hex-строки. Сначала как PDU с частью SMSC (как в ответе +CMGR),
    /// затем без неё. null — если строка не является SMS-DELIVER.
    /// </summary>
    public static DecodedSms? DecodeSmsDeliver(string hex)
    {
        byte[] pdu;
        try { pdu = Convert.FromHexString(hex.Trim()); }
        catch (FormatException) { return null; }
        if (pdu.Length == 0) return null;

        // pdu[0] is the SMSC info length in octets, so the TPDU starts one past it. If that parse
        // fails, the whole buffer is tried as a bare TPDU; the MTI and user-data length checks
        // decide which guess holds.
        return TryDecodeDeliver(pdu, 1 + pdu[0]) ?? TryDecodeDeliver(pdu, 0);
    }

    /// <summary>
    /// Собрать SMS-SUBMIT (GSM 7-bit, SMSC по умолчанию). Length — длина TPDU в октетах для AT+CMGS.
    /// </summary>
    public static (string Pdu, int Length) EncodeSmsSubmit(string destination, string text)
    {
        var digits = new string(destination.Where(char.IsDigit).ToArray());
        var septets = new List<byte>();
        foreach (var ch in text)
        {
            var index = Gsm7.IndexOf(ch);
            // ESC itself is never sent literally. Extension characters take two septets (ESC +
            // code); anything else becomes '?'.
            if (index >= 0 && ch != '\u001B') { septets.Add((byte)index); continue; }
            var ext = Gsm7Ext.Where(e => e.Value == ch).Select(e => (byte?)e.Key).FirstOrDefault();
            septets.AddRange(ext is { } code ? [0x1B, code] : [(byte)Gsm7.IndexOf('?')]);
        }

        var tpdu = new List<byte>
        {
            0x01, // SMS-SUBMIT, без срока жизни
            0x00, // TP-MR: номер назначит модем
            (byte)digits.Length,
            (byte)(destination.StartsWith('+') ? 0x91 : 0x81)
        };
        // The address length counts digits, not octets. Digits go in swapped pairs, and an odd
        // count is padded with F: "+79161234567" → 0B 91 97 61 21 43 65 F7.
        tpdu.AddRange(SwapSemiOctets(digits));
        // These are TP-PID 0 and TP-DCS 0 (GSM 7-bit), then TP-UDL counted in septets.
        tpdu.AddRange([0x00, 0x00, (byte)septets.Count]);
        tpdu.AddRange(PackSeptets(septets));

        // The leading "00" is an empty SMSC field, so the modem uses its stored SMSC. Length
        // counts only the TPDU, which is what AT+CMGS expects.
        return ("00" + Convert.ToHexString(tpdu.ToArray()), tpdu.Count);
    }

    private static DecodedSms? TryDecodeDeliver(byte[] pdu, int pos)
    {
        try
        {
            var firstOctet = pdu[pos++];
            // TP-MTI is in bits 0–1.
            if ((firstOctet & 0x03) != 0) return null; // не SMS-DELIVER
            // TP-UDHI means user data starts with a header whose first octet is its own length.
            var hasHeader = (firstOctet & 0x40) != 0;

            int addressDigits = pdu[pos++], typeOfAddress = pdu[pos++];
            // Length is in semi-octets: 11 digits → 6 octets.
            var address = pdu.AsSpan(pos, (addressDigits + 1) / 2).ToArray();
            pos += address.Length;
            // Type-of-number bits 4–6: 101 is alphanumeric, 001 international. For alphanumeric
            // the length counts nibbles, so 14 → 56 bits → 8 septets.
            var sender = (typeOfAddress & 0x70) switch
            {
                0x50 => DecodeSeptets(UnpackSeptets(address, addressDigits * 4 / 7)), // буквенно-цифровой
                0x10 => "+" + ReadSemiOctets(address, addressDigits),
                _ => ReadSemiOctets(address, addressDigits)
            };

            pos++; // TP-PID
            var dcs = pdu[pos++];
            // SCTS is always 7 octets.
            var timestamp = ReadTimestamp(pdu.AsSpan(pos, 7));
            pos += 7;

            // UDL counts septets for GSM 7-bit and octets for the other alphabets.
            int userDataLength = pdu[pos++];
            var userData = pdu.AsSpan(pos).ToArray();
            var headerOctets = hasHeader ? userData[0] + 1 : 0;

            string text;
            // By DCS group, 0x00–0x7F takes the alphabet from bits 2–3, 0xE0 is UCS2, and 0xF0
            // uses bit 2. Every other group is treated as GSM 7-bit.
            if (Alphabet(dcs) == 0)
            {
                // Lengths must match exactly: 160 septets fill 140 octets. A mismatch is how a
                // wrong SMSC offset is rejected.
                if (userData.Length != (userDataLength * 7 + 7) / 8) return null;
                // A 6-octet header (UDHL 5) is 48 bits → 7 septets, with one fill bit.
                var skip = (headerOctets * 8 + 6) / 7; // заголовок вместе с битами-заполнителями
                text = DecodeSeptets(UnpackSeptets(userData, userDataLength).Skip(skip).ToList());
            }
            else
            {
                if (userData.Length != userDataLength) return null;
                var body = userData.AsSpan(headerOctets);
                // Reserved alphabet 3 also lands in this branch and decodes as Latin-1, like 8-bit
                // data.
                text = Alphabet(dcs) == 2 ? Encoding.BigEndianUnicode.GetString(body) : Encoding.Latin1.GetString(body);
            }

            return new DecodedSms(sender, text, timestamp);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException)
        {
            // Short buffers, non-digit address nibbles and out-of-range timestamp fields all end
            // here as null.
            return null;
        }
    }

    /// <summary>Алфавит по TP-DCS: 0 — GSM 7-bit, 1 — 8-bit, 2 — UCS2.</summary>
    private static int Alphabet(byte dcs) => (dcs & 0xF0) switch
    {
        < 0x80 => (dcs >> 2) & 0x03,
        0xE0 => 2,
        0xF0 => (dcs & 0x04) != 0 ? 1 : 0,
        _ => 0
    };

    /// <summary>
    /// Each octet is BCD with swapped nibbles, the low nibble being tens: 0x42 → 24. The two-digit
    /// year is taken after 2000.
    /// </summary>
    private static DateTimeOffset ReadTimestamp(ReadOnlySpan<byte> scts)
    {
        int Bcd(byte b) => (b & 0x0F) * 10 + (b >> 4);
        // The zone is in quarter hours with the sign in bit 3: 0x21 → +03:00, 0x29 → −03:00.
        var quarters = (scts[6] & 0x07) * 10 + (scts[6] >> 4);
        var offset = TimeSpan.FromMinutes(15 * ((scts[6] & 0x08) != 0 ? -quarters : quarters));
        return new DateTimeOffset(2000 + Bcd(scts[0]), Bcd(scts[1]), Bcd(scts[2]),
            Bcd(scts[3]), Bcd(scts[4]), Bcd(scts[5]), offset);
    }

    private static string ReadSemiOctets(byte[] bytes, int count)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < count; i++)
        {
            // The low nibble comes first. An odd count's F padding is never read, because count is
            // the digit count.
            var nibble = i % 2 == 0 ? bytes[i / 2] & 0x0F : bytes[i / 2] >> 4;
            if (nibble > 9) throw new ArgumentException("Не цифра в номере");
            sb.Append((char)('0' + nibble));
        }
        return sb.ToString();
    }

    private static IEnumerable<byte> SwapSemiOctets(string digits)
    {
        for (var i = 0; i < digits.Length; i += 2)
        {
            var high = i + 1 < digits.Length ? digits[i + 1] - '0' : 0x0F;
            yield return (byte)((high << 4) | (digits[i] - '0'));
        }
    }

    private static List<byte> UnpackSeptets(byte[] bytes, int count)
    {
        var septets = new List<byte>(count);
        for (var i = 0; i < count; i++)
        {
            // Septets are packed LSB-first. One starting at bit 0 or 1 fits in its octet; later
            // offsets spill into the next.
            int bit = i * 7, index = bit / 8, shift = bit % 8;
            var value = bytes[index] >> shift;
            if (shift > 1) value |= bytes[index + 1] << (8 - shift);
            septets.Add((byte)(value & 0x7F));
        }
        return septets;
    }

    private static byte[] PackSeptets(List<byte> septets)
    {
        // 8 septets → 7 octets.
        var bytes = new byte[(septets.Count * 7 + 7) / 8];
        for (var i = 0; i < septets.Count; i++)
        {
            int bit = i * 7, index = bit / 8, shift = bit % 8;
            bytes[index] |= (byte)(septets[i] << shift);
            // The byte cast drops the high bits, which are written into the next octet.
            if (shift > 1) bytes[index + 1] |= (byte)(septets[i] >> (8 - shift));
        }
        return bytes;
    }

    private static string DecodeSeptets(List<byte> septets)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < septets.Count; i++)
        {
            // ESC followed by an unknown code gives a space. A trailing ESC with nothing after it
            // is written as is.
            if (septets[i] == 0x1B && i + 1 < septets.Count)
                sb.Append(Gsm7Ext.TryGetValue(septets[++i], out var ext) ? ext : ' ');
            else
                sb.Append(Gsm7[septets[i]]);
        }
        return sb.ToString();
    }
}
