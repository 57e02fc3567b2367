/*
 * Names a list of directory attributes for each contact field of a found user. Each list starts
 * empty rather than null, so an unset field is simply an empty list.
 */
using System.Collections.Generic;

namespace ADTools
{
    /// <summary>
    /// For each user field, the directory attributes to try in order.
    /// </summary>
    public record LdapAttributesMappings
    {
        public List<string> FirstName { get; init; } = [];
        public List<string> LastName { get; init; } = [];
        public List<string> EmailAddress { get; init; } = [];
        public List<string> Department { get; init; } = [];
        public List<string> PhoneNumber { get; init; } = [];
        public List<string> PostalCode { get; init; } = [];
        public List<string> Prefecture { get; init; } = [];
        public List<string> Ward { get; init; } = [];
        public List<string> Address { get; init; } = [];
    }
}
