/*
 * Record pairing a distinguished name with an array of match-criteria identifiers.
 */
namespace TrustLoginADConnector.Messages.Out;

public record FoundAdGroupMessagePart
{
    public string dn { get; init; }
    public string[] matchCriteriaIdList { get; init; }
}
