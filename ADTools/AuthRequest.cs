namespace ADTools
{
    public record AuthRequest
    {
        public string protocol { get; init; } = null!;
        public int port { get; init; }
        public string domain { get; init; } = null!;
        public string baseProp { get; init; } = null!;
        public string distinguishedName { get; init; } = null!;
        public string password { get; init; } = null!;
    }

    /// <summary>
    /// A domain controller that takes every bind in place of the one the request names.
    /// </summary>
    public record SpecificDomainControllerForAuthentication
    {
        public string AuthDcProtocol { get; init; } = null!;
        public string AuthDcHost { get; init; } = null!;
        public int AuthDcPort { get; init; }
    }
}
