/*
 * Init-only record pairing a FoundAdUser with nullable dn and matchCriteriaIDList values.
 */
using ADTools;

namespace TrustLoginADConnector.Services;

public record FoundADUserAndMatchCriteriaIDList
{
    public FoundAdUser foundAdUser { get; init; }

    public string? dn { get; init; }
    public string[]? matchCriteriaIDList { get; init; }
}
