/*
 * Base record for messages; its type property serializes as JSON "@type".
 */
using System.Text.Json.Serialization;

namespace TrustLoginADConnector.Messages;

public abstract record BaseMessage
{
    [JsonPropertyName("@type")]
    public string type { get; set; }
}
