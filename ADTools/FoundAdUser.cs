/*
 * Immutable record of one directory user. Every string property defaults to an empty string, so a
 * consumer never meets null on a field the search left unset.
 */
namespace ADTools
{
    /// <summary>
    /// One user found by LdapSearcher, with the mapped attributes already picked.
    /// </summary>
    public record FoundAdUser
    {
        public string SourceDC { get; init; } = "";
        public string DistinguishedName { get; init; } = "";
        public string Base { get; init; } = "";
        /// <summary>
        /// The service tests expect this as the lower-case hyphenated Guid string built from the
        /// directory's 16 bytes.
        /// </summary>
        public string ObjectGUID { get; init; } = "";
        public bool AccountIsEnabled { get; init; }
        public string FirstName { get; init; } = "";
        public string LastName { get; init; } = "";
        public string EmailAddress { get; init; } = "";
        public string Department { get; init; } = "";
        public string PhoneNumber { get; init; } = "";
        public string PostalCode { get; init; } = "";
        public string Prefecture { get; init; } = "";
        public string Ward { get; init; } = "";
        public string Address { get; init; } = "";
        public string UPN { get; init; } = "";
        public string SamAccountName { get; init; } = "";
    }
}
