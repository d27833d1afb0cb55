/*
 * Answers a list request by loading the feature toggles stored for one space and project and
 * mapping each into a response resource with its per-environment settings. The handler only reads,
 * through the injected store: the filtered query runs asynchronously and honors the cancellation
 * token, and all mapping then happens in memory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Toggles;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Toggles;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.FeatureToggles;

namespace Octopus.Core.Features.Toggles
{
    public class ListFeatureTogglesRequestHandler : IHandleRequest<ListFeatureTogglesRequest, ListFeatureTogglesResponse>
    {
        readonly IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> toggleDocumentStore;

        public ListFeatureTogglesRequestHandler(IReadOnlyDocumentStore<FeatureToggle, FeatureToggleId> toggleDocumentStore)
        {
            this.toggleDocumentStore = toggleDocumentStore;
        }

        public async Task<ListFeatureTogglesResponse> Handle(ListFeatureTogglesRequest request, CancellationToken cancellationToken)
        {
            // A toggle must match both the space and the project; when none match, the response
            // carries an empty array.
            var featureToggles = await toggleDocumentStore
                .Query()
                .Where(x => x.SpaceId == request.SpaceId &&
                            x.ProjectId == request.ProjectId)
                .ToArrayAsync(cancellationToken);
            
            // Strategy values are passed as their ToString text, tenant and excluded-tenant
            // entries are reduced to their IDs, and segments become key/value pairs; Description
            // is set through an initializer, not the constructor.
            return new ListFeatureTogglesResponse(
                featureToggles
                    .Select(x => new FeatureToggleResource(x.Id, x.SpaceId, x.ProjectId, x.Name, x.Slug, x.DefaultIsEnabled,
                        x.Environments.Select(t => new FeatureToggleEnvironmentResource(t.FeatureToggleId, t.DeploymentEnvironmentId, t.IsEnabled, new ToggleStrategyValue(t.ToggleStrategy.ToString()), new TenantTargetingStrategyValue(t.TenantTargetingStrategy.ToString()), t.RolloutPercentage, t.MinimumVersion, t.Tenants.Select(tenant => tenant.TenantId).ToArray(), t.ExcludedTenants.Select(tenant=>tenant.TenantId).ToArray(), t.Segments.Select(s => new KeyValuePair<string,string>(s.Key, s.Value)).ToArray())).ToArray())
                     {Description = x.Description}).ToArray());
        }
    }
}
