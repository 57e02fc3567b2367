/*
 * Record pairing the shared type property with connection settings, credentials, a request id and
 * a response queue name.
 */
using System.Text.Json.Serialization;

namespace TrustLoginADConnector.Messages.In;

public record AuthRequestMessage : BaseMessage
{
    public string protocol { set; get; }
    public int port { set; get; }
    public string domain { set; get; }
    /// <summary>
    /// The JSON key "base" is a C# keyword, so it maps onto baseProp.
    /// </summary>
    [JsonPropertyName("base")]
    public string baseProp { set; get; }
    public string distinguishedName { set; get; }
    public string password { set; get; }
    public string authRequestId { set; get; }
    public string authResponseQueueName { set; get; }
}
