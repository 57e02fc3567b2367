/*
 * One group search term of an incoming request; dn and the static query may be null.
 */
namespace TrustLoginADConnector.Messages.In
{
    public record GroupSearchTerm
    {
        public string? dn { get; set; }
        public string? staticUserSearchQuery { get; set; }
        public string[] matchCriteriaIdList { get; set; } = null!;
    }
}
