/*
 * LDAP connection settings: protocol, host, port, search base and bind credentials.
 */
using System.Text.Json.Serialization;

namespace TrustLoginADConnector.Messages.In
{
    public record LdapContextParams
    {
        public string protocol { get; set; } = null!;
        public string hostname { get; set; } = null!;
        public bool isSpecificDc { get; set; }
        public int port { get; set; }
        /// <summary>
        /// base is a C# keyword, so the JSON key base binds to baseProp.
        /// </summary>
        [JsonPropertyName("base")]
        public string baseProp { get; set; } = null!;
        public string userDn { get; set; } = null!;
        public string password { get; set; } = null!;
    }
}
