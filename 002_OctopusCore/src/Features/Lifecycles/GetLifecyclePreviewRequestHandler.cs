/*
 * Builds a preview of one lifecycle: it loads the lifecycle by the requested id and every
 * deployment environment, maps the lifecycle to a resource, and replaces that resource's phases
 * with ones that BuildPhaseView produces from the environment list.
 */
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

public class GetLifecyclePreviewRequestHandler : IHandleRequest<GetLifecyclePreviewRequest, GetLifecyclePreviewResponse>
{
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;
    readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;

    public GetLifecyclePreviewRequestHandler(IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore, IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore)
    {
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.lifecycleDocumentStore = lifecycleDocumentStore;
    }

    public async Task<GetLifecyclePreviewResponse> Handle(GetLifecyclePreviewRequest request, CancellationToken cancellationToken)
    {
        var lifecycle = await lifecycleDocumentStore.GetAsync(request.Id.Value, cancellationToken);
        // All environments are loaded without a filter, because BuildPhaseView receives the full
        // list rather than a subset.
        var environments = await deploymentEnvironmentDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
        var resource = lifecycle.ToLifecycleResource();
        // Clearing first matters: without it the phases copied by ToLifecycleResource would stay,
        // and the preview phases would be appended after them.
        resource.Phases.Clear();
        resource.Phases.AddRange(lifecycle.BuildPhaseView(environments).Select(p => p.ToPhaseResource()));
        return new GetLifecyclePreviewResponse(resource);
    }
}
