/*
 * Message that closes a search operation, giving the request identifier and a count of users sent.
 */
using System.Text.Json.Serialization;

namespace TrustLoginADConnector.Messages.Out;

public record SearchOperationCompleteMessage : BaseMessage
{
    /// <summary>
    /// A field, not a property, with a fixed default.
    /// </summary>
    [JsonPropertyName("@type")] public string messageType = "SearchOperationCompleteMessage";
    public string searchOperationRequestId { get; init; }
    public int totalCountOfSentUsers { get; init; }
}
