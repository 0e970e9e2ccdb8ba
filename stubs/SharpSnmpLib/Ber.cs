// Stand-in for Lextm.SharpSnmpLib: the BER encoder and reader behind the other types, written from the callers in this repository; not the library's code.
namespace Lextm.SharpSnmpLib;

internal static class Ber
{
    public static byte[] Tlv(byte tag, params byte[][] parts)
    {
        var content = parts.SelectMany(p => p).ToArray();
        var n = content.Length;
        byte[] length = n < 0x80 ? [(byte)n] : n < 0x100 ? [0x81, (byte)n] : n < 0x10000 ? [0x82, (byte)(n >> 8), (byte)n] : [0x83, (byte)(n >> 16), (byte)(n >> 8), (byte)n];
        return [tag, .. length, .. content];
    }

    public static byte[] Integer(long value)
    {
        // Two's complement in as few bytes as keep the sign.
        var bytes = new List<byte>();
        do
        {
            bytes.Insert(0, (byte)value);
            value >>= 8;
        }
        while (!(value == 0 && bytes[0] < 0x80 || value == -1 && bytes[0] >= 0x80));
        return Tlv(0x02, [.. bytes]);
    }

    public static byte[] Octets(byte[] content) => Tlv(0x04, content);

    public static ISnmpData Decode(byte tag, byte[] content) => tag switch
    {
        0x02 => new Integer32((int)content.Skip(1).Aggregate((long)(sbyte)content[0], (v, b) => v << 8 | b)),
        0x04 => new OctetString(content),
        0x05 => new Null(),
        0x06 => new ObjectIdentifier(content),
        _ => new SnmpValue((SnmpType)tag, content)
    };
}

/// <summary>Reads the TLVs between two offsets of a buffer, one after another.</summary>
internal sealed class BerReader(byte[] buffer, int start, int end)
{
    public byte[] Buffer => buffer;

    public int Position { get; private set; } = start;

    public bool More => Position < end;

    public (byte Tag, int Start, int Length) Read()
    {
        var tag = buffer[Position++];
        int length = buffer[Position++];
        if (length >= 0x80)
        {
            var count = length & 0x7F;
            length = 0;
            for (var i = 0; i < count; i++)
            {
                length = length << 8 | buffer[Position++];
            }
        }
        var contentStart = Position;
        Position += length;
        if (Position > end)
        {
            throw new FormatException("Truncated BER data.");
        }
        return (tag, contentStart, length);
    }

    public BerReader Enter()
    {
        var (_, contentStart, length) = Read();
        return new BerReader(buffer, contentStart, contentStart + length);
    }

    public byte[] Content()
    {
        var (_, contentStart, length) = Read();
        return buffer[contentStart..(contentStart + length)];
    }

    public ISnmpData Data()
    {
        var (tag, contentStart, length) = Read();
        return Ber.Decode(tag, buffer[contentStart..(contentStart + length)]);
    }

    public int Integer() => ((Integer32)Data()).ToInt32();
}
