/*
 * For a set of project ids from any space, returns which environments each project's lifecycles
 * reach, plus one deduplicated list of those environments. Handle loads the projects across all
 * space partitions and gets a lookup of static environments grouped by project id. It converts
 * each environment id to a DeploymentEnvironmentId through a shared dictionary, builds the
 * per-project map, then flattens the groups into resources ordered by SortOrder. For example,
 * project A reaching e1 and e2 and project B reaching e2 and e3 gives A: [e1, e2], B: [e2, e3],
 * and the resources e1, e2, e3 once each.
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

namespace Octopus.Core.Features.Projects.Bff;

public class GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequestHandler : IHandleRequest<GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequest, GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly ILifecycleService lifecycleService;

    public GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequestHandler(
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        ILifecycleService lifecycleService)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.lifecycleService = lifecycleService;
    }


    public async Task<GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse> Handle(GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffRequest request, CancellationToken cancellationToken)
    {
        var projects = await projectDocumentStore.ForAllSpacePartitions().GetManyAsync(request.ProjectIds.Select(id => id.Value).ToArray(), cancellationToken);
        var environmentsForProjects = await lifecycleService.GetStaticEnvironmentsForAllLifecyclesByProjectAcrossAllSpaces(projects.ToArray(), cancellationToken);

        // Built from every group, so each string id looked up in the loop below is a key here and
        // the indexer cannot miss.
        var tinyTypeLookup = CreateDeploymentEnvironmentIdLookup(environmentsForProjects);

        var environmentIdsByProject = new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();
        foreach (var environmentsForProject in environmentsForProjects)
        {
            var deploymentEnvironmentIds = environmentsForProject.Select(e => tinyTypeLookup[e.Id]).ToReferenceCollection();
            // Add cannot hit a duplicate key because each lookup group has a distinct key; a
            // project appears in the map only if the lookup holds a group for it.
            environmentIdsByProject.Add(environmentsForProject.Key, deploymentEnvironmentIds);
        }

        var environmentResources = environmentsForProjects
            .SelectMany(e => e)
            .DistinctBy(e => e.Id)
            .OrderBy(e => e.SortOrder)
            .Select(e => new EnvironmentResource
            {
                Id = e.Id,
                Name = e.Name,
                SpaceId = e.SpaceId,
                Slug = e.Slug,
                SortOrder = e.SortOrder
            })
            .ToArray();

        return new GetAvailableEnvironmentsForProjectsAcrossAllSpacesBffResponse(environmentIdsByProject, environmentResources);
    }

    static Dictionary<string, DeploymentEnvironmentId> CreateDeploymentEnvironmentIdLookup(ILookup<ProjectId, StaticDeploymentEnvironment> environmentsForProjects)
    {
        return environmentsForProjects.SelectMany(g => g.Select(e => e.Id)).ToReferenceCollection()
            .ToDictionary(id => id, id => id.ToDeploymentEnvironmentId());
    }
}
