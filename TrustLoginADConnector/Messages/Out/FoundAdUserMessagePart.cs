/*
 * Init-only record holding one user's directory identifiers, enabled flag, name, contact and
 * address fields, for use in outgoing messages.
 */
using System.Text.Json.Serialization;

namespace TrustLoginADConnector.Messages.Out;

public record FoundAdUserMessagePart
{
    public string distinguishedName { get; init; }
    /// <summary>
    /// The JSON key is "base", which is a C# keyword, so the property carries a different name.
    /// </summary>
    [JsonPropertyName("base")] public string baseValue { get; init; }
    public string objectGUID { get; init; }
    public bool accountIsEnabled { get; init; }
    public string firstName { get; init; }
    public string lastName { get; init; }
    public string emailAddress { get; init; }
    public string department { get; init; }
    public string phoneNumber { get; init; }
    public string postalCode { get; init; }
    public string prefecture { get; init; }
    public string ward { get; init; }
    public string address { get; init; }
    public string upn { get; init; }
    public string samAccountName { get; init; }
}
