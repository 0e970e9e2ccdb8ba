// Stand-in for Lextm.SharpSnmpLib: the request messages, discovery, Messenger and MessageFactory the callers use, written from the callers in this repository; not the library's code.
using System.Net;
using Lextm.SharpSnmpLib.Security;

namespace Lextm.SharpSnmpLib.Messaging;

public sealed class GetRequestMessage : ISnmpMessage
{
    private readonly SnmpMessage message;

    public GetRequestMessage(int requestId, VersionCode version, OctetString community, IList<Variable> variables)
    {
        message = SnmpMessage.Community(version, community, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables));
    }

    public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
    {
        message = SnmpMessage.Secure(version, messageId, maxMessageSize, userName, new SnmpPdu(SnmpType.GetRequestPdu, requestId, 0, 0, variables), privacy, report);
    }

    public VersionCode Version => message.Version;

    public SecurityParameters Parameters => message.Parameters;

    public ISnmpPdu Pdu() => message.Pdu();

    public byte[] ToBytes() => message.ToBytes();

    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => message.GetResponse(timeout, receiver);
}

public sealed class SetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) : ISnmpMessage
{
    private readonly SnmpMessage message = SnmpMessage.Secure(version, messageId, maxMessageSize, userName, new SnmpPdu(SnmpType.SetRequestPdu, requestId, 0, 0, variables), privacy, report);

    public VersionCode Version => message.Version;

    public SecurityParameters Parameters => message.Parameters;

    public ISnmpPdu Pdu() => message.Pdu();

    public byte[] ToBytes() => message.ToBytes();

    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => message.GetResponse(timeout, receiver);
}

public sealed class GetBulkRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, int nonRepeaters, int maxRepetitions, IList<Variable> variables, IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report) : ISnmpMessage
{
    private readonly SnmpMessage message = SnmpMessage.Secure(version, messageId, maxMessageSize, userName, new SnmpPdu(SnmpType.GetBulkRequestPdu, requestId, nonRepeaters, maxRepetitions, variables), privacy, report);

    public VersionCode Version => message.Version;

    public SecurityParameters Parameters => message.Parameters;

    public ISnmpPdu Pdu() => message.Pdu();

    public byte[] ToBytes() => message.ToBytes();

    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => message.GetResponse(timeout, receiver);
}

/// <summary>The SNMPv3 discovery request (no user, reportable); the agent answers with a report carrying its engine ID, boots and time.</summary>
public sealed class Discovery
{
    internal Discovery(int messageId, int requestId, int maxMessageSize, SnmpType type)
    {
        Message = new SnmpMessage(VersionCode.V3, messageId, maxMessageSize, SnmpMessage.Reportable, new SecurityParameters(), [], new SnmpPdu(type, requestId, 0, 0, []), null);
    }

    internal SnmpMessage Message { get; }

    public byte[] ToBytes() => Message.ToBytes();

    public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver) => Message.ExchangeAsync(timeout, receiver).GetAwaiter().GetResult();
}

public static class Messenger
{
    public const int MaxMessageSize = 65507;

    private static int requestId = Random.Shared.Next();
    private static int messageId = Random.Shared.Next();

    public static int NextRequestId => Interlocked.Increment(ref requestId) & int.MaxValue;

    public static int NextMessageId => Interlocked.Increment(ref messageId) & int.MaxValue;

    public static Discovery GetNextDiscovery(SnmpType type) => new(NextMessageId, NextRequestId, MaxMessageSize, type);

    /// <summary>
    /// Walks <paramref name="table"/> with GETBULK into <paramref name="list"/> (v2c with a community, v3 with
    /// <paramref name="community"/> as the user) and returns the number of variables added. Requests use the
    /// default context and wait without a time limit, as the method takes none.
    /// </summary>
    public static async Task<int> BulkWalkAsync(VersionCode version, IPEndPoint endpoint, OctetString community, OctetString contextName, ObjectIdentifier table, IList<Variable> list, int maxRepetitions, WalkMode mode, IPrivacyProvider? privacy, ISnmpMessage? report)
    {
        if (version == VersionCode.V1)
        {
            throw new NotSupportedException("SNMPv1 has no GETBULK.");
        }
        var prefix = table + ".";
        var next = table;
        var count = 0;
        while (true)
        {
            var pdu = new SnmpPdu(SnmpType.GetBulkRequestPdu, NextRequestId, 0, maxRepetitions, [new Variable(next)]);
            if (version == VersionCode.V3)
            {
                report ??= await GetNextDiscovery(SnmpType.GetBulkRequestPdu).Message.ExchangeAsync(Timeout.Infinite, endpoint).ConfigureAwait(false);
            }
            var request = version == VersionCode.V3 ? SnmpMessage.Secure(version, NextMessageId, MaxMessageSize, community, pdu, privacy!, report!) : SnmpMessage.Community(version, community, pdu);
            var response = await request.ExchangeAsync(Timeout.Infinite, endpoint).ConfigureAwait(false);
            foreach (var variable in response.Body.Variables)
            {
                if (variable.Data.TypeCode == SnmpType.EndOfMibView || !variable.Id.ToString().StartsWith(prefix))
                {
                    return count;
                }
                list.Add(variable);
                count++;
                next = variable.Id;
            }
            if (response.Body.Variables.Count == 0)
            {
                return count;
            }
        }
    }
}

public static class MessageFactory
{
    /// <summary>The messages in a datagram; with no users registered, only plain (v1, v2c, v3 noAuth) ones.</summary>
    public static IList<ISnmpMessage> ParseMessages(byte[] buffer, int index, int length, UserRegistry registry)
    {
        var reader = new BerReader(buffer, index, index + length);
        var messages = new List<ISnmpMessage>();
        while (reader.More)
        {
            // The registry is ignored and no privacy provider is passed, so an authenticated
            // message throws. The library instead looks the message's user up in the registry to
            // check and decrypt it.
            messages.Add(SnmpMessage.Parse(reader, null));
        }
        return messages;
    }
}
