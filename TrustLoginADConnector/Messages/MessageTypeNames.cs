namespace TrustLoginADConnector.Messages
{
    /// <summary>
    /// The @type names of the messages the connector sends.
    /// </summary>
    public static class MessageTypeNames
    {
        public const string HeartBeatMessage = "HeartBeat";
    }
}
