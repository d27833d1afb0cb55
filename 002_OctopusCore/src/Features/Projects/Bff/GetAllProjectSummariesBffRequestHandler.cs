/*
 * Loads every project from all space partitions and returns them as summary records sorted by
 * name. Handle fetches the full project list in one query, maps each project through
 * ToProjectSummary, then orders by Name. LINQ OrderBy is stable, so projects with equal names keep
 * the order the store returned them in.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff;

public class GetAllProjectSummariesBffRequestHandler : IHandleRequest<GetAllProjectSummariesBffRequest, GetAllProjectSummariesBffResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetAllProjectSummariesBffRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetAllProjectSummariesBffResponse> Handle(GetAllProjectSummariesBffRequest request, CancellationToken cancellationToken)
    {
        // ForAllSpacePartitions widens the query beyond a single space, so summaries from every
        // space end up in one response.
        var projects = await projectDocumentStore.ForAllSpacePartitions().Query().ToListAsync(cancellationToken);

        return new GetAllProjectSummariesBffResponse(projects.Select(ToProjectSummary).OrderBy(p => p.Name).ToArray());
    }

    static GetAllProjectSummariesBffResponse.ProjectSummary ToProjectSummary(Project project)
    {
        var projectId = project.Id.ToProjectId();
        // Git-persisted projects get their path built from the id paired with a null git ref
        // through ToProjectPathOrTemplate; every other project uses ToProjectPath directly.
        var projectPath = project.PersistenceSettings is GitPersistenceSettings
            ? (projectId, gitRef: (CalvaDor.MessageContracts.Git.GitRef?)null).ToProjectPathOrTemplate()
            : projectId.ToProjectPath();
        return new(
                project.Id,
                project.Name,
                project.Slug,
                project.IsDisabled,
                project.ProjectGroupId,
                project.SpaceId,
                project.TenantedDeploymentMode)
            {
                Description = project.Description,
                Logo = UrlTemplate.Resolve(Route.Api.ForSpace(project.SpaceId).ForProject(projectPath).Logo, new { cacheKey = CacheBuster.MakeKey(project) })
            };
    }
}
