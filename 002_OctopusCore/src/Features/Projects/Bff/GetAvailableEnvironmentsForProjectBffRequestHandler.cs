/*
 * Resolves the environments reachable through any lifecycle of a single project and returns them
 * as environment resources. Handle loads the project by its id, passes the loaded document to the
 * lifecycle service, and maps each result with ToEnvironmentResource, keeping the order the
 * service returns.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Projects.Bff;

public class GetAvailableEnvironmentsForProjectBffRequestHandler : IHandleRequest<GetAvailableEnvironmentsForProjectBffRequest, GetAvailableEnvironmentsForProjectBffResponse>
{
    readonly ILifecycleService lifecycleService;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetAvailableEnvironmentsForProjectBffRequestHandler(
        ILifecycleService lifecycleService,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.lifecycleService = lifecycleService;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetAvailableEnvironmentsForProjectBffResponse> Handle(GetAvailableEnvironmentsForProjectBffRequest request, CancellationToken cancellationToken)
    {
        // The id's Value is the raw string key the project store expects, and the lifecycle
        // service takes the loaded project rather than its id.
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        var environments = await lifecycleService.GetEnvironmentsForAllLifecycles(project, cancellationToken);

        return new GetAvailableEnvironmentsForProjectBffResponse(environments.Select(e => e.ToEnvironmentResource()).ToArray());
    }
}
