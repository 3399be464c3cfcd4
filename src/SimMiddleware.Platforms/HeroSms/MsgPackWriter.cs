/*
 * Encodes integers into MessagePack in the shortest form that holds the value, along with array
 * and map headers, writing each byte to _stream as it goes. Multi-byte payloads go through
 * BinaryPrimitives in big-endian order, staged in a small stack buffer.
 */
using System.Buffers.Binary;

namespace SimMiddleware.Platforms.HeroSms;

/// <summary>MessagePack writer: целые числа в минимальной кодировке, заголовки массивов и словарей.</summary>
public partial class MsgPackWriter
{
    public void WriteInt(int value)
    {
        // One 4-byte buffer serves both widths; the 2-byte forms write only its first two bytes.
        Span<byte> buf = stackalloc byte[4];
        if (value >= 0)
        {
            // For example, 100 becomes the single byte 0x64.
            if (value <= 0x7F) { _stream.WriteByte((byte)value); return; }       // positive fixint
            // For example, 200 becomes 0xCC 0xC8 (uint8).
            if (value <= 0xFF) { _stream.WriteByte(0xCC); _stream.WriteByte((byte)value); return; }
            if (value <= 0xFFFF)
            {
                _stream.WriteByte(0xCD);
                BinaryPrimitives.WriteUInt16BigEndian(buf, (ushort)value);
                _stream.Write(buf[..2]);
                return;
            }
            // Values above 65535 up to int.MaxValue take uint32: 0xCE plus four bytes.
            _stream.WriteByte(0xCE);
            BinaryPrimitives.WriteUInt32BigEndian(buf, (uint)value);
            _stream.Write(buf);
            return;
        }
        // The sbyte cast keeps two's complement, so -32..-1 become 0xE0..0xFF; for example, -1 is
        // 0xFF.
        if (value >= -32) { _stream.WriteByte((byte)(sbyte)value); return; }   // negative fixint
        // For example, -100 becomes 0xD0 0x9C.
        if (value >= sbyte.MinValue) { _stream.WriteByte(0xD0); _stream.WriteByte((byte)(sbyte)value); return; }
        if (value >= short.MinValue)
        {
            _stream.WriteByte(0xD1);
            BinaryPrimitives.WriteInt16BigEndian(buf, (short)value);
            _stream.Write(buf[..2]);
            return;
        }
        // For example, int.MinValue becomes D2 80 00 00 00.
        _stream.WriteByte(0xD2);
        BinaryPrimitives.WriteInt32BigEndian(buf, value);
        _stream.Write(buf);
    }

    public void WriteLong(long value)
    {
        // Longs inside the int range reuse the shorter int forms, so 5L is one byte. Only values
        // such as 5_000_000_000 take int64: 0xD3 plus eight bytes.
        if (value is >= int.MinValue and <= int.MaxValue) { WriteInt((int)value); return; }
        _stream.WriteByte(0xD3);
        Span<byte> buf = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(buf, value);
        _stream.Write(buf);
    }

    /// <summary>Заголовок массива: fixarray, array16 или array32.</summary>
    public void WriteArrayHeader(int count)
    {
        // Small counts fold into the type byte; for example, 3 becomes 0x93.
        if (count <= 15) { _stream.WriteByte((byte)(0x90 | count)); return; }
        Span<byte> buf = stackalloc byte[4];
        if (count <= 0xFFFF)
        {
            _stream.WriteByte(0xDC);
            BinaryPrimitives.WriteUInt16BigEndian(buf, (ushort)count);
            _stream.Write(buf[..2]);
            return;
        }
        _stream.WriteByte(0xDD);
        BinaryPrimitives.WriteUInt32BigEndian(buf, (uint)count);
        _stream.Write(buf);
    }

    /// <summary>Заголовок словаря, всегда map32: по нему ParseAuthSession находит каталог SIM.</summary>
    public void WriteMapHeader(int count)
    {
        // The header is always five bytes, even for tiny maps; for example, 2 entries become DF 00
        // 00 00 02.
        _stream.WriteByte(0xDF);
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buf, (uint)count);
        _stream.Write(buf);
    }
}
