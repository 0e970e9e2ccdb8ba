using MQTTnet;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Threading.Channels;
using System.Threading;
using SmartDockShared.Models;

namespace SmartDockShared.Mqtt
{
    /// <summary>
    /// Holds the account and a queue of received MQTT messages for processing.
    /// </summary>
    public class MessageHandler
    {
        Account? account { get; init; }

        Channel<MqttApplicationMessage>? channel { get; init; }

        private CancellationToken cancellationToken;

        // Constructor to initialize the message handler
        public MessageHandler(Account? account, CancellationToken cancellationToken = default)
        {
            this.account = account;
            this.cancellationToken = cancellationToken;
            // The channel is unbounded, so writers never wait, and unread messages keep growing
            // memory.
            channel = Channel.CreateUnbounded<MqttApplicationMessage>();
        }
    }
}
