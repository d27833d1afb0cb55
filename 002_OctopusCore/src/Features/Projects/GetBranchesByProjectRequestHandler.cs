/*
 * Lists a project's Git branches, filtered by an optional name search and paged. All branches are
 * read from the project's repository, matched against the search text and counted; the project is
 * then loaded to build protection flags, per-branch links and the route used for the collection's
 * paging links.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Infrastructure;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Model.Projects;
using Octopus.Git;

namespace Octopus.Core.Features.Projects;

public class GetBranchesByProjectRequestHandler : IHandleRequest<GetBranchesByProjectRequest, GetBranchesByProjectResponse>
{
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

    public GetBranchesByProjectRequestHandler(
        IGitRepositoryFactory gitRepositoryFactory,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.projectDocumentStore = projectDocumentStore;
    }

    public async Task<GetBranchesByProjectResponse> Handle(GetBranchesByProjectRequest request,
        CancellationToken cancellationToken)
    {
        var gitRepository = await gitRepositoryFactory.GetOrCreate(request.ProjectId, cancellationToken);

        var allBranches = await gitRepository.ListBranches(cancellationToken);
        // Filtering runs before paging, and total counts matches, not all branches.
        var matchingBranches = allBranches.GetMatches(request.SearchByName).ToArray();
        // Example: 30 branches, 12 match, skip 10 and take 5 give 2 items with total 12.
        var (skip, take) = request.GetPaginationValues();
        var total = matchingBranches.Length;

        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // A null git ref gives the project route without a branch; the cast throws
        // InvalidCastException if the route is not the Git project type.
        var projectRoute = (ProjectRoutesForGitProject)Route.Api.ForSpace(request.SpaceId).ForProject(new ProjectPathWithGitRef(project.Id.ToProjectId(), null));

        // The collection link is resolved with the same skip and take, so it points to this page.
        return new GetBranchesByProjectResponse(matchingBranches.Skip(skip).Take(take).Select(b => new GitBranchResource(b.ToShortName(), b.ToCanonicalName(), b.IsProtectedForProject(project))
            {
                Links = GitLinksHelper.GetLinks(project, b)
            })
            .ToPaginatedCollection(
                projectRoute.GetBranches.ResolvePartial(new { skip, take }),
                skip,
                take,
                total,
                request));
    }
}
