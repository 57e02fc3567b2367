/*
 * Outgoing heartbeat that reports the sender instance, connector version, machine name and
 * timestamp; the constructor fixes its type tag.
 */
using System.Text.Json.Serialization;

namespace TrustLoginADConnector.Messages.Out
{
    public record HeartBeatMessage : BaseMessage
    {
        public HeartBeatMessage()
        {
            this.messageType = MessageTypeNames.HeartBeatMessage;
        }

        [JsonPropertyName("@type")]
        public string messageType;

        public string senderInstanceId { get; init; } = null!;

        public string connectorVersion { get; init; } = null!;

        public string machineName { get; init; } = null!;

        /// <summary>
        /// timestamp is a string, so whoever builds the message sets its format.
        /// </summary>
        public string timestamp { get; init; } = null!;
    }
};
