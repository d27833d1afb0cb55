/*
 * Builds one DeprecationDetails per registered deprecation. Each entry combines the descriptive
 * properties, whether the deprecated feature is currently allowed, and the recorded usage count.
 * All usage documents are loaded once, up front, and matched in memory. Each deprecation's
 * IsFeatureEnabled is then awaited in turn, so a deprecation that reads configuration adds one
 * read per call.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deprecations.MessageContracts;
using Octopus.Core.Model.Deprecations;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Deprecations;

public class GetDeprecationsRequestHandler : IHandleRequest<GetDeprecationsRequest, GetDeprecationsResponse>
{
    private readonly IReadOnlyDocumentStore<DeprecationUsage, DeprecationUsageId> deprecationUsagesDocumentStore;
    private readonly IEnumerable<IDeprecation> deprecations;

    public GetDeprecationsRequestHandler(IReadOnlyDocumentStore<DeprecationUsage, DeprecationUsageId> deprecationUsagesDocumentStore, IEnumerable<IDeprecation> deprecations)
    {
        this.deprecationUsagesDocumentStore = deprecationUsagesDocumentStore;
        this.deprecations = deprecations;
    }
    
    public async Task<GetDeprecationsResponse> Handle(GetDeprecationsRequest request, CancellationToken cancellationToken)
    {
        var details = new List<DeprecationDetails>();
        // One query for every usage document replaces a store round trip per deprecation.
        var usages = await deprecationUsagesDocumentStore.AsSystemRunner().Query().ToListAsync(cancellationToken);
        
        foreach (var deprecation in deprecations)
        {
            var isEnabled = await deprecation.IsFeatureEnabled(cancellationToken);
            var deprecationUsage = usages.FirstOrDefault(u => u.Id == deprecation.DeprecationUsageId);

            // A deprecation that was never tracked has no usage document, so its count is reported
            // as 0.
            details.Add(new DeprecationDetails(
                        deprecation.DeprecationUsageId,
                        deprecation.Title,
                        deprecation.Message,
                        deprecation.Link,
                        isEnabled,
                        deprecationUsage?.Usages ?? 0));
        }
        
        return new GetDeprecationsResponse(details);
    }
}
