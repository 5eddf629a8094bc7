// Stand-in for a Kafka broker, for running and testing this library on a machine without Kafka.
// Big-endian primitives of the Kafka wire protocol, written from its public specification.
using System.Buffers.Binary;
using System.Text;

namespace KafkaBrokerStandIn;

internal sealed class WireReader(byte[] buffer)
{
    private int _pos;

    public byte I8() => buffer[_pos++];
    public bool Bool() => I8() != 0;
    public short I16() { var v = BinaryPrimitives.ReadInt16BigEndian(buffer.AsSpan(_pos)); _pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(_pos)); _pos += 4; return v; }
    public long I64() { var v = BinaryPrimitives.ReadInt64BigEndian(buffer.AsSpan(_pos)); _pos += 8; return v; }

    public string? Str()
    {
        var length = I16();
        if (length < 0) return null;
        var value = Encoding.UTF8.GetString(buffer, _pos, length);
        _pos += length;
        return value;
    }

    public byte[]? Bytes()
    {
        var length = I32();
        if (length < 0) return null;
        var value = buffer.AsSpan(_pos, length).ToArray();
        _pos += length;
        return value;
    }

    /// <summary>Reads an int32-counted array; null for the count -1.</summary>
    public List<T>? Array<T>(Func<T> item)
    {
        var count = I32();
        if (count < 0) return null;
        var items = new List<T>(count);
        for (var i = 0; i < count; i++) items.Add(item());
        return items;
    }

    public uint UVarint()
    {
        uint value = 0;
        // Kafka's reader rejects an unsigned varint longer than five bytes. This loop keeps
        // reading, and bits shifted past 32 are lost.
        for (var shift = 0; ; shift += 7)
        {
            var b = I8();
            value |= (uint)(b & 0x7f) << shift;
            if ((b & 0x80) == 0) return value;
        }
    }

    /// <summary>Skips the tagged fields of a flexible version.</summary>
    public void SkipTags()
    {
        var count = UVarint();
        for (var i = 0; i < count; i++)
        {
            UVarint();
            _pos += (int)UVarint();
        }
    }
}

internal sealed class WireWriter
{
    private readonly MemoryStream _stream = new();

    public WireWriter I8(byte v) { _stream.WriteByte(v); return this; }
    public WireWriter Bool(bool v) => I8(v ? (byte)1 : (byte)0);
    public WireWriter I16(short v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteInt16BigEndian(b, v); _stream.Write(b); return this; }
    public WireWriter I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); _stream.Write(b); return this; }
    public WireWriter I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64BigEndian(b, v); _stream.Write(b); return this; }

    public WireWriter Str(string? v)
    {
        if (v == null) return I16(-1);
        var bytes = Encoding.UTF8.GetBytes(v);
        I16((short)bytes.Length);
        _stream.Write(bytes);
        return this;
    }

    public WireWriter Bytes(byte[]? v)
    {
        if (v == null) return I32(-1);
        I32(v.Length);
        _stream.Write(v);
        return this;
    }

    public WireWriter Array<T>(IReadOnlyCollection<T> items, Action<T> item)
    {
        I32(items.Count);
        foreach (var value in items) item(value);
        return this;
    }

    public WireWriter UVarint(uint v)
    {
        while (v >= 0x80)
        {
            I8((byte)(v | 0x80));
            v >>= 7;
        }
        return I8((byte)v);
    }

    public byte[] ToArray() => _stream.ToArray();
}
