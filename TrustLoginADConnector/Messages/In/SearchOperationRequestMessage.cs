/*
 * Incoming search request that bundles its message and queue IDs, the group search terms, the LDAP
 * connection settings and the attribute mappings.
 */
namespace TrustLoginADConnector.Messages.In
{
    public record SearchOperationRequestMessage : BaseMessage
    {
        public string messageId { get; set; } = null!;
        public string specificQueueName { get; set; } = null!;
        public string id { get; set; } = null!;
        public GroupSearchTerm[] groupSearchTerms { get; set; } = null!;
        public LdapContextParams ldapContextParams { get; set; } = null!;
        public LdapAttributesMappings ldapAttributesMappings { get; set; } = null!;
    }
}
