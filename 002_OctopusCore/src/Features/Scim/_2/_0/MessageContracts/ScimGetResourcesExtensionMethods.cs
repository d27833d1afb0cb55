/*
 * Clamps a list request's optional paging fields into usable numbers instead of rejecting them.
 */
namespace Octopus.Core.Features.Scim._2._0.MessageContracts;

public static class ScimGetResourcesExtensionMethods
{
    /// <summary>Is intended to cap the `Count` as required by SCIM
    /// <see href="https://datatracker.ietf.org/doc/html/rfc7644#section-3.4.2.4"/>
    /// </summary>
    public static (int adjustedStartIndex, int zeroBasedStartIndex, int adjustedCount) GetPaginationValues(
        this ScimGetResources request,
        int defaultStartIndex = ScimGetResources.DefaultStartIndex,
        int defaultCount = ScimGetResources.DefaultCount)
    {
        var rawStartIndex = request.StartIndex ?? defaultStartIndex;
        // A start index of zero or below becomes 1, which keeps the index one-based.
        var adjustedStartIndex = rawStartIndex <= 0 ? 1 : rawStartIndex;

        var rawCount = request.Count ?? defaultCount;
        var adjustedCount = rawCount < 0 ? 0 : rawCount;

        // The middle value is the start index minus one. For example, StartIndex 0 with Count -5
        // gives (1, 0, 0), and StartIndex 21 with no Count gives (21, 20, 10).
        return (adjustedStartIndex, adjustedStartIndex - 1, adjustedCount);
    }
}
