/*
 * Previews which branches of a Git-backed project would count as protected under proposed
 * settings, without saving them. It loads the project and copies the request's default branch and
 * protection rules onto its Git settings. It then lists the remote branches with those settings
 * and filters them to the protected ones. Finally it returns one page of the result as branch
 * resources.
 */
using System.Linq;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Routes.Api;
using Octopus.Core.VersionControlSystemStorage.Git.Internals;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Core.Git.Repositories;

namespace Octopus.Core.Features.Git;

class PreviewProtectedBranchesRequestHandler : IHandleRequest<PreviewProtectedBranchesRequest, PreviewProtectedBranchesResponse>
{
    // Used to protect against unsaved changes in the database
    readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore;
    readonly IRemoteGitRepository gitRepository;

    public PreviewProtectedBranchesRequestHandler(
        IReadOnlyDocumentStore<Model.Projects.Project, string> projectDocumentStore,
        IRemoteGitRepository gitRepository)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.gitRepository = gitRepository;
    }

    public async Task<PreviewProtectedBranchesResponse> Handle(PreviewProtectedBranchesRequest request, CancellationToken cancellationToken)
    {
        // The project id comes from the request, so whichever project is loaded here supplies the
        // settings that the request values are applied to.
        var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

        // Only Git persistence has branches, so a database-backed project is rejected with a
        // domain error before any remote call.
        if (project.PersistenceSettings is not Model.Projects.GitPersistenceSettings gitPersistenceSettings)
        {
            throw new DomainException("Can not preview branches for a Database project");
        }

        // The request's values replace the stored ones so that the listing and filtering below use
        // what the user is previewing. This handler never writes the project back.
        gitPersistenceSettings.DefaultBranch = request.DefaultBranch;
        gitPersistenceSettings.ProtectedDefaultBranch = request.ProtectedDefaultBranch;
        gitPersistenceSettings.ProtectedBranchNamePatterns = request.ProtectedBranchNamePatterns;

        var allBranches = await gitRepository.GetBranches(gitPersistenceSettings, cancellationToken);
        // Filtering happens before paging, so paging counts only protected branches.
        var protectedBranches = gitPersistenceSettings.FilterProtectedBranches(allBranches);
        var (skip, take) = request.GetPaginationValues();

        return new PreviewProtectedBranchesResponse(ToPaginatedCollection(protectedBranches, skip, take, project));
    }

    ResourceCollection<GitBranchResource> ToPaginatedCollection(GitBranch[] branches, int skip, int take, Model.Projects.Project project)
    {
        // The total is taken before Skip/Take. For example, with 25 protected branches, skip 20
        // and take 10, the page holds 5 items and the reported total is 25.
        var count = branches.Length;
        var paginatedBranches = branches.Skip(skip)
            .Take(take)
            .Select(branch => new GitBranchResource(
                    branch.ToShortName(),
                    branch.ToCanonicalName(),
                    branch.IsProtectedForProject(project))
                { Links = GitLinksHelper.GetLinks(project, branch) })
            .ToList();

        // The page size passed on is the requested take, not the number of items actually on this
        // page.
        return paginatedBranches.ToPaginatedCollectionWithEmptyLinks(take, count);
    }
}
