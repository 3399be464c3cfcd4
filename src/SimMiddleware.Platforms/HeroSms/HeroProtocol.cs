/*
 * Defines the constants and helpers for the HeroSMS binary protocol, plus a hand-written
 * MessagePack writer and reader covering only the types the protocol needs. MsgPackWriter appends
 * each value to one in-memory stream in call order, and ToArray returns the bytes built so far.
 * MsgPackReader walks a byte array with a single cursor that every Read, TryReadNil and Skip call
 * advances. Nothing is self-describing beyond the type marker, so callers must read fields in
 * exactly the order the sender wrote them. The Nullable readers peek for nil first, and Skip lets
 * a caller step over a value it does not need.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SimMiddleware.Platforms.HeroSms;

/// <summary>HeroSMS binary protocol constants and helpers.</summary>
public static class HeroProtocol
{
    // Command indices
    public const int CMD_AUTH = 1;
    public const int CMD_SET_SIM_ONLINE = 4;
    public const int CMD_GET_RULES = 8;
    public const int CMD_SESSION_SYNC = 16;
    public const int CMD_SET_SIM_ONLINE_GOIP = 17;
    public const int CMD_ADD_ACTIVATION = 22;
    public const int CMD_GET_SIM_DATA = 3;
    public const int CMD_SLOT_IMEI_MAP = 29;
    public const int CMD_REFRESH_CONFIG = 41;
    public const int CMD_ADD_SIM_MOBILE = 47;
    public const int CMD_DATA_UPLOAD = 48;
    // setSimOnline reporting modes
    public const int SIM_ONLINE_MODE_SMS = 3;
    public const int SIM_ONLINE_MODE_STATUS = 5;
    public const int SIM_ONLINE_MODE_KEEPALIVE = 8;
    public const int SIM_ONLINE_MODE_EARNINGS = 9;

    // Protocol type values
    public const int PROTOCOL_IK = 1;
    public const int PROTOCOL_IL = 11;

    /// <summary>Build User-Agent: IP URLs → null (client sends none), hostname URLs → random browser.</summary>
    public static string? GetUserAgentForUrl(string url)
    {
        return IpUrlRegex.IsMatch(url) ? null : UserAgents[Rng.Next(UserAgents.Length)];
    }

    /// <summary>MD5 hash, lowercase hex.</summary>
    public static string Md5Hash(string input)
    {
        // The input is hashed as UTF-8 and the 16-byte digest becomes 32 lowercase hex characters.
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    /// <summary>Gzip compress byte array.</summary>
    public static byte[] GzipCompress(byte[] data)
    {
        using var ms = new MemoryStream();
        // gz must be disposed before ToArray, because disposing flushes the final compressed block
        // and the gzip trailer. Disposing gz also closes ms, but MemoryStream.ToArray still
        // returns the written bytes after close.
        using (var gz = new GZipStream(ms, CompressionMode.Compress))
        {
            gz.Write(data);
        }
        return ms.ToArray();
    }

    /// <summary>Gzip decompress byte array.</summary>
    public static byte[] GzipDecompress(byte[] data)
    {
        using var ms = new MemoryStream(data);
        // Decompresses until the end of the gzip stream. Input that is not valid gzip makes
        // GZipStream throw instead of returning partial output.
        using var gz = new GZipStream(ms, CompressionMode.Decompress);
        using var outMs = new MemoryStream();
        gz.CopyTo(outMs);
        return outMs.ToArray();
    }

    /// <summary>
    /// User-Agent pool for hostname-based server URLs.
    /// </summary>
    private static readonly string[] UserAgents =
    [
        // Apple Safari macOS
        "Mozilla/5.0 (Macintosh; Intel Mac OS X 10_15_3) AppleWebKit/605.1.15 (KHTML, like Gecko) " +
        "Version/13.0.5 Safari/605.1.15",
        // Redmi Note 5 WebView
        "Mozilla/5.0 (Linux; Android 8.1.0; Redmi Note 5) AppleWebKit/537.36 (KHTML, like Gecko) " +
        "Chrome/79.0.3945.136 Mobile Safari/537.36",
        // Lenovo P1ma40 Yandex Browser
        "Mozilla/5.0 (Linux; Android 5.1; Lenovo P1ma40 Build/LMY47D) AppleWebKit/537.36 " +
        "(KHTML, like Gecko) Chrome/79.0.3945.116 Mobile Safari/537.36 YaApp_Android/9.85 YaSearchBrowser/9.85",
        // Samsung J7 2018
        "Mozilla/5.0 (Linux; Android 8.0.0; SM-J720F) AppleWebKit/537.36 (KHTML, like Gecko) " +
        "Chrome/79.0.3945.136 Mobile Safari/537.36",
        // Android 7 Opera
        "Mozilla/5.0 (Linux; Android 7.0; 5047D) AppleWebKit/537.36 (KHTML, like Gecko) " +
        "Chrome/76.0.3809.132 Mobile Safari/537.36 OPR/54.2.2672.49907",
        // Samsung SM-G965F Samsung Internet Browser
        "Mozilla/5.0 (Linux; Android 9; SAMSUNG SM-G965F Build/PPR1.180610.011) AppleWebKit/537.36 " +
        "(KHTML, like Gecko) SamsungBrowser/9.4 Chrome/67.0.3396.87 Mobile Safari/537.36",
        // Samsung SM-A505FN UC Browser
        "Mozilla/5.0 (Linux; U; Android 9; en-US; SM-A505FN Build/PPR1.180610.011) AppleWebKit/537.36 " +
        "(KHTML, like Gecko) Version/4.0 Chrome/57.0.2987.108 UCBrowser/12.12.0.1187 Mobile Safari/537.36",
        // Honor HRY-LX1 UC Browser
        "Mozilla/5.0 (Linux; U; Android 9; en-US; HRY-LX1 Build/HONORHRY-L21) AppleWebKit/537.36 " +
        "(KHTML, like Gecko) Version/4.0 Chrome/57.0.2987.108 UCBrowser/12.14.0.1221 Mobile Safari/537.36",
    ];

    /// <summary>
    /// Compiled once and shared by every GetUserAgentForUrl call.
    /// </summary>
    private static readonly Regex IpUrlRegex = new(@"^https?://\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}", RegexOptions.Compiled);
    private static readonly Random Rng = new();
}

/// <summary>Minimal MessagePack binary writer (subset used by HeroSMS protocol).</summary>
public partial class MsgPackWriter
{
    /// <summary>
    /// Sole state of the writer. Values accumulate in call order, and ToArray returns a copy, so
    /// more values can be appended after it.
    /// </summary>
    private readonly MemoryStream _stream = new();

    public byte[] ToArray() => _stream.ToArray();

    /// <summary>
    /// MessagePack single-byte markers: 0xC0 is nil, 0xC3 is true and 0xC2 is false.
    /// </summary>
    public void WriteNil() => _stream.WriteByte(0xC0);
    public void WriteBool(bool value) => _stream.WriteByte(value ? (byte)0xC3 : (byte)0xC2);

    public void WriteNullableInt(int? value)
    {
        if (value == null) { WriteNil(); return; }
        WriteInt(value.Value);
    }

    public void WriteULong(ulong value)
    {
        // Values up to long.MaxValue go through WriteLong. Larger values use the uint64 marker
        // 0xCF plus 8 big-endian bytes, so ulong.MaxValue becomes CF followed by eight FF bytes.
        if (value <= long.MaxValue) { WriteLong((long)value); return; }
        _stream.WriteByte(0xCF);
        Span<byte> buf = stackalloc byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(buf, value);
        _stream.Write(buf);
    }

    public void WriteNullableLong(long? value)
    {
        if (value == null) { WriteNil(); return; }
        WriteLong(value.Value);
    }

    public void WriteNullableString(string? value)
    {
        if (value == null) { WriteNil(); return; }
        var bytes = Encoding.UTF8.GetBytes(value);
        // The header size depends on the UTF-8 byte count, not the character count: "héllo" is 6
        // bytes and gets fixstr 0xA6. A 32-byte string gets D9 20, and a 300-byte string gets DA
        // 01 2C. Anything over 65535 bytes gets DB with a 4-byte length.
        if (bytes.Length <= 31)
            _stream.WriteByte((byte)(0xA0 | bytes.Length));
        else if (bytes.Length <= 255)
        {
            _stream.WriteByte(0xD9);
            _stream.WriteByte((byte)bytes.Length);
        }
        else if (bytes.Length <= 65535)
        {
            _stream.WriteByte(0xDA);
            Span<byte> buf = stackalloc byte[2];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(buf, (ushort)bytes.Length);
            _stream.Write(buf);
        }
        else
        {
            _stream.WriteByte(0xDB);
            Span<byte> buf = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(buf, (uint)bytes.Length);
            _stream.Write(buf);
        }
        _stream.Write(bytes);
    }
    public void WriteNullableBool(bool? value)
    {
        if (value == null) { WriteNil(); return; }
        WriteBool(value.Value);
    }

    public void WriteByte(byte value)
    {
        // Always uses the two-byte uint8 form, even for values that would fit a positive fixint,
        // so 5 is written as CC 05. ReadInt accepts both forms.
        _stream.WriteByte(0xCC); // uint8
        _stream.WriteByte(value);
    }
}

/// <summary>Minimal MessagePack binary reader (subset used by HeroSMS protocol).</summary>
public class MsgPackReader
{
    private readonly byte[] _data;
    private int _pos;

    public MsgPackReader(byte[] data) { _data = data; _pos = 0; }
    /// <summary>
    /// Lets reading start partway into a buffer, for example at a response's DataOffset.
    /// </summary>
    public MsgPackReader(byte[] data, int offset) { _data = data; _pos = offset; }

    public bool HasMore => _pos < _data.Length;
    public int Position => _pos;

    /// <summary>
    /// Consumes the byte only when it is nil, so the Nullable readers can fall through to the real
    /// reader with the cursor unchanged. At the end of the data it returns false rather than
    /// throwing.
    /// </summary>
    public bool TryReadNil()
    {
        if (_pos < _data.Length && _data[_pos] == 0xC0) { _pos++; return true; }
        return false;
    }

    public int ReadInt()
    {
        // The marker byte is consumed first. Reading past the end of the array throws
        // IndexOutOfRangeException.
        var b = _data[_pos++];
        if (b <= 0x7F) return b; // positive fixint
        if (b >= 0xE0) return (sbyte)b; // negative fixint
        // Multi-byte forms are big-endian and advance the cursor past their payload. For example,
        // D1 FF 38 reads as int16 -200.
        return b switch
        {
            0xCC => _data[_pos++],       // uint8
            0xD0 => (sbyte)_data[_pos++], // int8
            0xCD => ReadUInt16(),         // uint16
            0xD1 => ReadInt16(),          // int16
            0xCE => (int)ReadUInt32(),    // uint32
            0xD2 => ReadInt32BE(),        // int32
            _ => throw new System.IO.InvalidDataException($"Unexpected MessagePack int type 0x{b:X2} at pos {_pos - 1}"),
        };
    }

    public long ReadLong()
    {
        // Peeks without advancing, so that for non-64-bit markers ReadInt still sees the type
        // byte. The 0xCF uint64 payload is cast to long.
        var b = _data[_pos];
        if (b == 0xD3) { _pos++; long v = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(_data.AsSpan(_pos)); _pos += 8; return v; }
        if (b == 0xCF) { _pos++; ulong v = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(_data.AsSpan(_pos)); _pos += 8; return (long)v; }
        return ReadInt(); // fall through for int types
    }

    public bool ReadBool()
    {
        var b = _data[_pos++];
        return b switch { 0xC2 => false, 0xC3 => true,
                         _ => throw new System.IO.InvalidDataException($"Unexpected MessagePack bool type 0x{b:X2}")
        };
    }

    public int? ReadNullableInt() => TryReadNil() ? null : ReadInt();

    public long? ReadNullableLong() => TryReadNil() ? null : ReadLong();

    public string? ReadNullableString() => TryReadNil() ? null : ReadString();

    public bool? ReadNullableBool() => TryReadNil() ? null : ReadBool();

    public string ReadString()
    {
        var b = _data[_pos++];
        int len;
        // fixstr markers span 0xA0–0xBF and carry the length in the low 5 bits, so 0xA5 means 5
        // bytes follow. The bytes are decoded as UTF-8 and the cursor moves past them.
        if ((b & 0xE0) == 0xA0) len = b & 0x1F; // fixstr
        else if (b == 0xD9) len = _data[_pos++];  // str8
        else if (b == 0xDA) len = ReadUInt16();  // str16
        else if (b == 0xDB) len = (int)ReadUInt32(); // str32
        else throw new System.IO.InvalidDataException($"Unexpected MessagePack string type 0x{b:X2}");
        var s = Encoding.UTF8.GetString(_data, _pos, len);
        _pos += len;
        return s;
    }

    public int ReadArrayHeader()
    {
        var b = _data[_pos++];
        // fixarray markers span 0x90–0x9F, with the element count in the low nibble. The header
        // alone is consumed, and the caller then reads that many values.
        if ((b & 0xF0) == 0x90) return b & 0x0F;
        if (b == 0xDC) return ReadUInt16();
        if (b == 0xDD) return (int)ReadUInt32();
        throw new System.IO.InvalidDataException($"Unexpected MessagePack array type 0x{b:X2}");
    }

    public int ReadMapHeader()
    {
        var b = _data[_pos++];
        // Returns the number of key/value pairs (fixmap 0x80–0x8F), so a caller must read or skip
        // twice that many values.
        if ((b & 0xF0) == 0x80) return b & 0x0F;
        if (b == 0xDE) return ReadUInt16();
        if (b == 0xDF) return (int)ReadUInt32();
        throw new System.IO.InvalidDataException($"Unexpected MessagePack map type 0x{b:X2}");
    }

    public ulong ReadULong()
    {
        // 0xCF is uint64 (MessagePack spec) — NOT int64 (that's 0xD3)
        if (_data[_pos] == 0xCF)
        {
            _pos++;
            ulong v = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(_data.AsSpan(_pos));
            _pos += 8;
            return v;
        }
        return (ulong)ReadLong();
    }

    public void Skip()
    {
        // Advances past exactly one complete value. Arrays recurse once per element and maps twice
        // per pair. Float markers 0xCA and 0xCB are skipped by size even though no reader decodes
        // them, and ext types reach the throw.
        var b = _data[_pos++];
        // single-byte types
        if (b <= 0x7F || b >= 0xE0) return; // fixint
        if (b == 0xC0 || (b >= 0xC2 && b <= 0xC3)) return; // nil, bool
        // fixed-size types
        if (b == 0xCC || b == 0xD0) { _pos += 1; return; }
        if (b == 0xCD || b == 0xD1) { _pos += 2; return; }
        if (b == 0xCA || b == 0xCE || b == 0xD2) { _pos += 4; return; }
        if (b == 0xCB || b == 0xCF || b == 0xD3) { _pos += 8; return; }
        // str
        if ((b & 0xE0) == 0xA0) { _pos += b & 0x1F; return; }
        if (b == 0xD9) { var l = _data[_pos++]; _pos += l; return; }
        if (b == 0xDA) { var l = ReadUInt16(); _pos += l; return; }
        if (b == 0xDB) { var l = (int)ReadUInt32(); _pos += l; return; }
        // array
        if ((b & 0xF0) == 0x90) { var l = b & 0x0F; for (int i = 0; i < l; i++) Skip(); return; }
        if (b == 0xDC) { var l = ReadUInt16(); for (int i = 0; i < l; i++) Skip(); return; }
        if (b == 0xDD) { var l = (int)ReadUInt32(); for (int i = 0; i < l; i++) Skip(); return; }
        // map
        if ((b & 0xF0) == 0x80) { var l = b & 0x0F; for (int i = 0; i < l * 2; i++) Skip(); return; }
        if (b == 0xDE) { var l = ReadUInt16(); for (int i = 0; i < l * 2; i++) Skip(); return; }
        if (b == 0xDF) { var l = (int)ReadUInt32(); for (int i = 0; i < l * 2; i++) Skip(); return; }
        // bin
        if (b == 0xC4) { var l = _data[_pos++]; _pos += l; return; }
        if (b == 0xC5) { var l = ReadUInt16(); _pos += l; return; }
        if (b == 0xC6) { var l = (int)ReadUInt32(); _pos += l; return; }
        throw new System.IO.InvalidDataException($"Cannot skip MessagePack type 0x{b:X2}");
    }

    /// <summary>
    /// Big-endian helpers that read at the cursor and advance it by the width they consume.
    /// </summary>
    private short ReadInt16() { var v = System.Buffers.Binary.BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(_pos)); _pos += 2; return v; }
    private ushort ReadUInt16() { var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(_pos)); _pos += 2; return v; }
    private int ReadInt32BE() { var v = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(_data.AsSpan(_pos)); _pos += 4; return v; }
    private uint ReadUInt32() { var v = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(_pos)); _pos += 4; return v; }
}
