/*
 * Message tied to a search request, carrying a found user part and a found group part.
 */
using System.Text.Json.Serialization;

namespace TrustLoginADConnector.Messages.Out;

public record StructuralUpdateMessage : BaseMessage
{
    [JsonPropertyName("@type")] public string messageType = "StructuralUpdateMessage";
    public string searchOperationRequestId { get; init; }
    /// <summary>
    /// System.Text.Json skips public fields by default, so [JsonInclude] makes it serialize these
    /// two.
    /// </summary>
    [JsonInclude] public FoundAdUserMessagePart foundAdUser;
    [JsonInclude] public FoundAdGroupMessagePart foundAdGroup;
}
