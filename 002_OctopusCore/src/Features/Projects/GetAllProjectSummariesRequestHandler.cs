/*
 * Builds a lightweight summary for every project in the store and returns the summaries sorted by
 * name. Handle loads all projects through the full-table cache, maps each one to a summary with
 * its links and description, then orders the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Routes.Api;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.Projects;

public class GetAllProjectSummariesRequestHandler : IHandleRequest<GetAllProjectSummariesRequest, GetAllProjectSummariesResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetAllProjectSummariesRequestHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetAllProjectSummariesResponse> Handle(GetAllProjectSummariesRequest request, CancellationToken cancellationToken)
    {
        var summaries = await LoadProjectSummaries(request, cancellationToken);
        // Sorting happens once on the mapped summaries, so the response order depends only on
        // names, not on store order.
        return new GetAllProjectSummariesResponse(summaries
            .OrderBy(p => p.Name)
            .ToList());
    }

    async Task<IEnumerable<ProjectSummaryResponse>> LoadProjectSummaries(GetAllProjectSummariesRequest request, CancellationToken cancellationToken)
    {
        // Every project is read, whatever the request holds; the full-table cache serves the query
        // rather than a per-id lookup.
        var projects = await projectDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken);
        return projects.Select(GetSummaryForProject);
    }

    ProjectSummaryResponse GetSummaryForProject(Project project)
    {
        // Links come from the same static helper the full project mapping uses, so summary links
        // match full project links.
        var links = CreateProjectResourceFromProject.LinksForResource(project);

        // The project id string is converted to a typed project id, and Description is set
        // separately from the constructor arguments.
        return new ProjectSummaryResponse(project.SpaceId, project.Name, project.Id.ToProjectId(), project.Slug,
            project.IsDisabled, project.ProjectGroupId, links)
        {
            Description = project.Description
        };
    }
}
