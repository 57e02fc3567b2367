/*
 * Maps each user field to an array of LDAP attribute names, so one field can draw on several
 * attributes. Each array stays null until it is set, because null! only silences nullable
 * warnings.
 */
namespace TrustLoginADConnector.Messages.In
{
    public record LdapAttributesMappings
    {
        public string[] firstName { get; set; } = null!;
        public string[] lastName { get; set; } = null!;
        public string[] emailAddress  { get; set; } = null!;
        public string[] department { get; set; } = null!;
        public string[] phoneNumber { get; set; } = null!;
        public string[] postalCode { get; set; } = null!;
        public string[] prefecture { get; set; } = null!;
        public string[] ward { get; set; } = null!;
        public string[] address { get; set; } = null!;
    }
}
