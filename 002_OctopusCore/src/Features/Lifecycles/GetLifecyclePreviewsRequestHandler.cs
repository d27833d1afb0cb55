/*
 * Batch form of the single lifecycle preview: it loads the lifecycles for the requested ids and
 * loads the full environment list once. For each lifecycle it maps it to a resource and replaces
 * the mapped phases with those from BuildPhaseView. All lifecycles share the one environment list,
 * so environments are queried only once per request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Environments;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Lifecycles;

public class GetLifecyclePreviewsRequestHandler : IHandleRequest<GetLifecyclePreviewsRequest, GetLifecyclePreviewsResponse>
{
    readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;

    public GetLifecyclePreviewsRequestHandler(IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore, IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore)
    {
        this.lifecycleDocumentStore = lifecycleDocumentStore;
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
    }

    public async Task<GetLifecyclePreviewsResponse> Handle(GetLifecyclePreviewsRequest request, CancellationToken cancellationToken)
    {
        var lifecycles = await lifecycleDocumentStore.GetManyAsync(request.Ids, cancellationToken);
        var environments = await deploymentEnvironmentDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
        // Despite the name lifecyclePhases, this list holds whole lifecycle resources, one per
        // loaded lifecycle, in the order GetManyAsync returned them.
        var lifecyclePhases = new List<CalvaDor.MessageContracts.Features.Projects.LifecycleResource>();
        foreach (var lifecycle in lifecycles)
        {
            var lifecyclePhase = lifecycle.ToLifecycleResource();
            // Clear drops the phases copied by the mapper, so only the BuildPhaseView phases
            // remain.
            lifecyclePhase.Phases.Clear();
            foreach (var phase in lifecycle.BuildPhaseView(environments))
            {
                lifecyclePhase.Phases.Add(phase.ToPhaseResource());
            }
            lifecyclePhases.Add(lifecyclePhase);
        }
        return new GetLifecyclePreviewsResponse(lifecyclePhases.ToArray());
    }
}
