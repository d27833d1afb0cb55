/*
 * For a set of project ids, returns the environments each project's lifecycles reach plus one
 * deduplicated, SortOrder-ordered list of those environments. Unlike the across-all-spaces
 * handler, it queries the project store without ForAllSpacePartitions and builds resources with
 * ToEnvironmentResource instead of copying fields by hand. The flow is to load the projects, group
 * static environments by project, convert ids through a shared lookup, build the per-project map,
 * then flatten.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.DeploymentEnvironmentMappings;

namespace Octopus.Core.Features.Projects.Bff;

public class GetAvailableEnvironmentsForProjectsBffRequestHandler : IHandleRequest<GetAvailableEnvironmentsForProjectsBffRequest, GetAvailableEnvironmentsForProjectsBffResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly ILifecycleService lifecycleService;

    public GetAvailableEnvironmentsForProjectsBffRequestHandler(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        ILifecycleService lifecycleService)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.lifecycleService = lifecycleService;
    }

    public async Task<GetAvailableEnvironmentsForProjectsBffResponse> Handle(GetAvailableEnvironmentsForProjectsBffRequest request, CancellationToken cancellationToken)
    {
        var projects = await projectDocumentStore.GetManyAsync(request.ProjectIds.Select(id => id.Value).ToArray(), cancellationToken);
        var environmentsForProjects = await lifecycleService.GetStaticEnvironmentsForAllLifecyclesByProject(projects.ToArray(), cancellationToken);

        // Every environment id in every group becomes a key, so the indexer in the loop below
        // always finds its entry.
        var tinyTypeLookup = CreateDeploymentEnvironmentIdLookup(environmentsForProjects);

        var environmentIdsByProject = new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();
        // ILookup groups have distinct keys, so Add never sees a duplicate; a project with no
        // group in the lookup is absent from the map.
        foreach (var environmentsForProject in environmentsForProjects)
        {
            var deploymentEnvironmentIds = environmentsForProject.Select(e => tinyTypeLookup[e.Id]).ToReferenceCollection();
            environmentIdsByProject.Add(environmentsForProject.Key, deploymentEnvironmentIds);
        }

        var environmentResources = environmentsForProjects
            .SelectMany(e => e)
            .DistinctBy(e => e.Id)
            .OrderBy(e => e.SortOrder)
            .ToArray()
            .Select(e => e.ToEnvironmentResource())
            .ToArray();

        return new GetAvailableEnvironmentsForProjectsBffResponse(environmentIdsByProject, environmentResources);
    }

    static Dictionary<string, DeploymentEnvironmentId> CreateDeploymentEnvironmentIdLookup(ILookup<ProjectId, StaticDeploymentEnvironment> environmentsForProjects)
    {
        return environmentsForProjects.SelectMany(g => g.Select(e => e.Id)).ToReferenceCollection()
            .ToDictionary(id => id, id => id.ToDeploymentEnvironmentId());
    }
}
