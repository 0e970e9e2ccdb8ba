// Stand-in for Lextm.SharpSnmpLib: SNMP v1/v2c and v3 (USM) messages, discovery and UDP request/response, written from the callers in this repository; not the library's code.
using System.Net;
using System.Net.Sockets;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public interface ISnmpMessage
{
    VersionCode Version { get; }

    SecurityParameters Parameters { get; }

    ISnmpPdu Pdu();

    byte[] ToBytes();
}

/// <summary>The community (v1/v2c) or the USM parameters (v3) of a message.</summary>
public sealed class SecurityParameters
{
    public OctetString UserName { get; internal set; } = OctetString.Empty;

    internal byte[] EngineId { get; set; } = [];

    internal int EngineBoots { get; set; }

    internal int EngineTime { get; set; }

    internal byte[] PrivacyParameters { get; set; } = [];
}

public enum WalkMode
{
    Default,
}

internal sealed class SnmpMessage(VersionCode version, int messageId, int maxSize, byte flags, SecurityParameters parameters, byte[] contextEngineId, SnmpPdu pdu, IPrivacyProvider? privacy) : ISnmpMessage
{
    internal const byte Authenticated = 1, Private = 2, Reportable = 4;

    public VersionCode Version => version;

    public SecurityParameters Parameters => parameters;

    public int MessageId => messageId;

    internal SnmpPdu Body => pdu;

    public ISnmpPdu Pdu() => pdu;

    public static SnmpMessage Community(VersionCode version, OctetString community, SnmpPdu pdu) =>
        new(version, 0, 0, 0, new SecurityParameters { UserName = community }, [], pdu, null);

    /// <summary>An authPriv request to the engine that sent <paramref name="report"/> (a discovery report).</summary>
    public static SnmpMessage Secure(VersionCode version, int messageId, int maxSize, OctetString user, SnmpPdu pdu, IPrivacyProvider privacy, ISnmpMessage report)
    {
        var engine = report.Parameters;
        var parameters = new SecurityParameters { UserName = user, EngineId = engine.EngineId, EngineBoots = engine.EngineBoots, EngineTime = engine.EngineTime };
        // The flags are always authPriv in this stub. The library takes them from the privacy
        // provider's security level, so a noAuth or authNoPriv user would send other flags there.
        return new(version, messageId, maxSize, Authenticated | Private | Reportable, parameters, engine.EngineId, pdu, privacy);
    }

    public byte[] ToBytes()
    {
        if (version != VersionCode.V3)
        {
            return Ber.Tlv(0x30, Ber.Integer((int)version), Ber.Octets(parameters.UserName.Raw), pdu.ToBytes());
        }
        var data = Ber.Tlv(0x30, Ber.Octets(contextEngineId), Ber.Octets([]), pdu.ToBytes());
        if (privacy != null)
        {
            data = Ber.Octets(privacy.Encrypt(data, parameters.EngineId, parameters.EngineBoots, parameters.EngineTime, out var salt));
            parameters.PrivacyParameters = salt;
        }
        byte[] Encode(byte[] digest) => Ber.Tlv(0x30, Ber.Integer(3),
            Ber.Tlv(0x30, Ber.Integer(messageId), Ber.Integer(maxSize), Ber.Octets([flags]), Ber.Integer(3)),
            Ber.Octets(Ber.Tlv(0x30, Ber.Octets(parameters.EngineId), Ber.Integer(parameters.EngineBoots), Ber.Integer(parameters.EngineTime),
                Ber.Octets(parameters.UserName.Raw), Ber.Octets(digest), Ber.Octets(parameters.PrivacyParameters))),
            data);
        return privacy == null ? Encode([]) : Encode(privacy.AuthenticationProvider.ComputeHash(Encode(new byte[12]), parameters.EngineId));
    }

    /// <summary>Reads one message; an authenticated one is checked and decrypted with <paramref name="privacy"/>.</summary>
    public static SnmpMessage Parse(BerReader reader, IPrivacyProvider? privacy)
    {
        var messageStart = reader.Position;
        var message = reader.Enter();
        var version = (VersionCode)message.Integer();
        if (version != VersionCode.V3)
        {
            var community = new OctetString(message.Content());
            return Community(version, community, SnmpPdu.Parse(message));
        }
        var global = message.Enter();
        int messageId = global.Integer(), maxSize = global.Integer();
        var flags = global.Content()[0];
        var (_, usmStart, usmLength) = message.Read();
        var usm = new BerReader(message.Buffer, usmStart, usmStart + usmLength).Enter();
        var parameters = new SecurityParameters { EngineId = usm.Content(), EngineBoots = usm.Integer(), EngineTime = usm.Integer(), UserName = new OctetString(usm.Content()) };
        var (_, digestStart, digestLength) = usm.Read();
        parameters.PrivacyParameters = usm.Content();
        if ((flags & Authenticated) != 0)
        {
            if (privacy == null)
            {
                throw new InvalidOperationException("An authenticated SNMPv3 message came for a user that is not registered.");
            }
            var copy = message.Buffer[messageStart..reader.Position];
            Array.Clear(copy, digestStart - messageStart, digestLength);
            if (!privacy.AuthenticationProvider.ComputeHash(copy, parameters.EngineId).SequenceEqual(message.Buffer[digestStart..(digestStart + digestLength)]))
            {
                throw new InvalidOperationException("The SNMPv3 message failed authentication.");
            }
        }
        var scoped = message;
        if ((flags & Private) != 0)
        {
            var plain = privacy!.Decrypt(message.Content(), parameters.EngineId, parameters.EngineBoots, parameters.EngineTime, parameters.PrivacyParameters);
            scoped = new BerReader(plain, 0, plain.Length);
        }
        scoped = scoped.Enter();
        var contextEngineId = scoped.Content();
        scoped.Content();
        return new(version, messageId, maxSize, flags, parameters, contextEngineId, SnmpPdu.Parse(scoped), privacy);
    }

    /// <summary>Sends this message and waits for the message that answers it.</summary>
    public async Task<SnmpMessage> ExchangeAsync(int timeout, IPEndPoint receiver)
    {
        using var socket = new Socket(receiver.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        using var expiry = new CancellationTokenSource(timeout);
        await socket.SendToAsync(ToBytes(), receiver).ConfigureAwait(false);
        var buffer = new byte[65535];
        var any = new IPEndPoint(receiver.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
        while (true)
        {
            int length;
            try
            {
                length = (await socket.ReceiveFromAsync(buffer, SocketFlags.None, any, expiry.Token).ConfigureAwait(false)).ReceivedBytes;
            }
            catch (OperationCanceledException)
            {
                throw new TimeoutException($"No SNMP response from {receiver} within {timeout} ms.");
            }
            var response = Parse(new BerReader(buffer, 0, length), privacy);
            if (version == VersionCode.V3 ? response.MessageId == messageId : response.Body.RequestId == pdu.RequestId)
            {
                return response;
            }
        }
    }

    /// <summary>The response to a request; a report instead of it (unknown user, wrong digest, ...) is an error.</summary>
    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
    {
        var response = ExchangeAsync(timeout, receiver).GetAwaiter().GetResult();
        if (response.Body.TypeCode == SnmpType.ReportPdu)
        {
            throw new InvalidOperationException($"SNMP report from {receiver}: {string.Join(", ", response.Body.Variables.Select(v => $"{v.Id}={v.Data}"))}");
        }
        return response;
    }
}
