/*
 * Outgoing authentication result; requestId ties it to a request, and every property is init-only.
 */
namespace TrustLoginADConnector.Messages.Out
{
    public record AuthResponseMessage : BaseMessage
    {
        public bool isSuccess { get; init; }
        public string message { get; init; } = null!;
        public string requestId { get; init; } = null!;
    }
}
