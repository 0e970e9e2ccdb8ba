// Stand-in for Lextm.SharpSnmpLib: the SNMP data types, variable bindings and PDUs the callers use, written from the callers in this repository; not the library's code.
using System.Net;
using System.Text;

namespace Lextm.SharpSnmpLib;

public enum SnmpType
{
    Integer32 = 0x02,
    OctetString = 0x04,
    Null = 0x05,
    ObjectIdentifier = 0x06,
    IPAddress = 0x40,
    Counter32 = 0x41,
    Gauge32 = 0x42,
    TimeTicks = 0x43,
    Counter64 = 0x46,
    NoSuchObject = 0x80,
    NoSuchInstance = 0x81,
    EndOfMibView = 0x82,
    GetRequestPdu = 0xA0,
    ResponsePdu = 0xA2,
    SetRequestPdu = 0xA3,
    GetBulkRequestPdu = 0xA5,
    ReportPdu = 0xA8,
}

public enum VersionCode
{
    V1 = 0,
    V2 = 1,
    V3 = 3,
}

public interface ISnmpData
{
    SnmpType TypeCode { get; }

    /// <summary>The whole BER TLV: tag, length and content.</summary>
    byte[] ToBytes();
}

public sealed class OctetString(byte[] raw) : ISnmpData
{
    public static readonly OctetString Empty = new([]);

    public OctetString(string text) : this(Encoding.UTF8.GetBytes(text))
    {
    }

    public SnmpType TypeCode => SnmpType.OctetString;

    internal byte[] Raw => raw;

    public byte[] ToBytes() => Ber.Octets(raw);

    public string ToHexString() => Convert.ToHexString(raw);

    public override string ToString() => Encoding.UTF8.GetString(raw);
}

public sealed class Integer32(int value) : ISnmpData
{
    public SnmpType TypeCode => SnmpType.Integer32;

    public int ToInt32() => value;

    public byte[] ToBytes() => Ber.Integer(value);

    public override string ToString() => value.ToString();
}

public sealed class ObjectIdentifier : ISnmpData
{
    private readonly uint[] arcs;

    public ObjectIdentifier(string dotted)
    {
        arcs = dotted.Trim('.').Split('.').Select(uint.Parse).ToArray();
    }

    internal ObjectIdentifier(byte[] content)
    {
        // Base-128 sub-identifiers; the first one packs the first two arcs as 40 * a + b.
        var values = new List<uint>();
        uint current = 0;
        foreach (var b in content)
        {
            current = current << 7 | (uint)(b & 0x7F);
            if (b < 0x80)
            {
                values.Add(current);
                current = 0;
            }
        }
        var first = Math.Min(values[0] / 40, 2);
        arcs = [first, values[0] - first * 40, .. values.Skip(1)];
    }

    public SnmpType TypeCode => SnmpType.ObjectIdentifier;

    public byte[] ToBytes()
    {
        var content = new List<byte>();
        foreach (var arc in arcs.Skip(2).Prepend(arcs[0] * 40 + arcs[1]))
        {
            var chunk = new List<byte> { (byte)(arc & 0x7F) };
            for (var rest = arc >> 7; rest > 0; rest >>= 7)
            {
                chunk.Insert(0, (byte)(rest & 0x7F | 0x80));
            }
            content.AddRange(chunk);
        }
        return Ber.Tlv(0x06, [.. content]);
    }

    public override string ToString() => string.Join(".", arcs);

    public override bool Equals(object? obj) => obj is ObjectIdentifier other && arcs.SequenceEqual(other.arcs);

    public override int GetHashCode() => ToString().GetHashCode();

    public static bool operator ==(ObjectIdentifier? left, ObjectIdentifier? right) => left is null ? right is null : left.Equals(right);

    public static bool operator !=(ObjectIdentifier? left, ObjectIdentifier? right) => !(left == right);
}

internal sealed class Null : ISnmpData
{
    public SnmpType TypeCode => SnmpType.Null;

    public byte[] ToBytes() => [0x05, 0x00];

    public override string ToString() => "Null";
}

/// <summary>The other types an agent may send: addresses, counters, gauges, time ticks and the exceptions.</summary>
internal sealed class SnmpValue(SnmpType typeCode, byte[] content) : ISnmpData
{
    public SnmpType TypeCode => typeCode;

    public byte[] ToBytes() => Ber.Tlv((byte)typeCode, content);

    public override string ToString() => typeCode switch
    {
        SnmpType.IPAddress => new IPAddress(content).ToString(),
        SnmpType.Counter32 or SnmpType.Gauge32 or SnmpType.TimeTicks or SnmpType.Counter64 => content.Aggregate(0UL, (v, b) => v << 8 | b).ToString(),
        SnmpType.NoSuchObject or SnmpType.NoSuchInstance or SnmpType.EndOfMibView => typeCode.ToString(),
        _ => Convert.ToHexString(content)
    };
}

public sealed class Variable(ObjectIdentifier id, ISnmpData? data = null)
{
    public ObjectIdentifier Id => id;

    public ISnmpData Data { get; } = data ?? new Null();
}

public interface ISnmpPdu
{
    SnmpType TypeCode { get; }

    Integer32 ErrorStatus { get; }

    IList<Variable> Variables { get; }
}

/// <summary>A PDU; for GETBULK the error status and index carry non-repeaters and max-repetitions.</summary>
internal sealed class SnmpPdu(SnmpType typeCode, int requestId, int errorStatus, int errorIndex, IList<Variable> variables) : ISnmpPdu
{
    public SnmpType TypeCode => typeCode;

    public int RequestId => requestId;

    public Integer32 ErrorStatus { get; } = new(errorStatus);

    public IList<Variable> Variables => variables;

    public byte[] ToBytes() => Ber.Tlv((byte)typeCode, Ber.Integer(requestId), Ber.Integer(errorStatus), Ber.Integer(errorIndex),
        Ber.Tlv(0x30, [.. variables.Select(v => Ber.Tlv(0x30, v.Id.ToBytes(), v.Data.ToBytes()))]));

    public static SnmpPdu Parse(BerReader reader)
    {
        var (tag, start, length) = reader.Read();
        var fields = new BerReader(reader.Buffer, start, start + length);
        int id = fields.Integer(), status = fields.Integer(), index = fields.Integer();
        var list = fields.Enter();
        var parsed = new List<Variable>();
        while (list.More)
        {
            var binding = list.Enter();
            parsed.Add(new Variable((ObjectIdentifier)binding.Data(), binding.Data()));
        }
        return new SnmpPdu((SnmpType)tag, id, status, index, parsed);
    }
}
