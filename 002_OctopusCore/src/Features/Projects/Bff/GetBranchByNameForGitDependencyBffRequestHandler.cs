/*
 * Looks up one branch by name in a Git dependency's repository, for projects stored either in the
 * database or in Git. Each Handle overload loads the project and checks that the request came
 * through the route matching where the project is stored. It then passes a project reference to
 * GetBranchResourceOrThrow, which asks the retriever for the branch and turns a null result into a
 * not-found error.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Git;
using Octopus.Git.Credentials;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff
{
    /// <summary>
    /// One handler serves both the database-route and Git-route request types, and the two share
    /// the store, retriever and resolver fields.
    /// </summary>
    public class GetBranchByNameForGitDependencyBffRequestHandler :
        IHandleRequest<GetBranchByNameForGitDependencyBffInDatabaseRequest, GetBranchByNameForGitDependencyBffInDatabaseResponse>,
        IHandleRequest<GetBranchByNameForGitDependencyBffInGitRequest, GetBranchByNameForGitDependencyBffInGitResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;
        readonly GitResourcesForGitDependencyRetriever gitResourceRetriever;
        readonly IGitRefResolver gitRefResolver;

        public GetBranchByNameForGitDependencyBffRequestHandler(
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore,
            GitResourcesForGitDependencyRetriever gitResourceRetriever,
            IGitRefResolver gitRefResolver)
        {
            this.projectStore = projectStore;
            this.gitResourceRetriever = gitResourceRetriever;
            this.gitRefResolver = gitRefResolver;
        }

        /// <summary>
        /// Validation runs first, and the storage check runs next, so a mismatched project fails
        /// before any repository call is made.
        /// </summary>
        public async Task<GetBranchByNameForGitDependencyBffInDatabaseResponse> Handle(GetBranchByNameForGitDependencyBffInDatabaseRequest request, CancellationToken cancellationToken)
        {
            request.Validate();

            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfInGit();

            var branch = await GetBranchResourceOrThrow(new DatabaseProjectReference(project), request, cancellationToken);
            return new GetBranchByNameForGitDependencyBffInDatabaseResponse(branch);
        }

        public async Task<GetBranchByNameForGitDependencyBffInGitResponse> Handle(GetBranchByNameForGitDependencyBffInGitRequest request, CancellationToken cancellationToken)
        {
            // The Git route also validates GitRef, which names the project's own ref and is
            // separate from the BranchName being searched for.
            request.Validate(request.GitRef);

            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfInDatabase();

            // The raw ref is resolved before the GitProjectReference is built, so the retriever
            // works from the resolved form.
            var resolvedGitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
            var branch = await GetBranchResourceOrThrow(new GitProjectReference(project, resolvedGitRef), request, cancellationToken);
            return new GetBranchByNameForGitDependencyBffInGitResponse(branch);
        }

        async Task<GitBranchResource> GetBranchResourceOrThrow(ProjectReference projectReference, IGetBranchByNameForGitDependencyRequest request, CancellationToken cancellationToken)
        {
            // The retriever gets the branch name and two callbacks. The first looks the branch up
            // by the canonical name of the ref it is handed, and the second maps a found branch to
            // its short and canonical names.
            var branch = await gitResourceRetriever.GetGitResource(
                projectReference,
                request,
                request.BranchName,
                async (gitRepositoryReferences, gitRef, credential, ct) => await gitRepositoryReferences.BranchOrNull(gitRef.ToCanonicalName(), credential, ct),
                branch => new GitBranchResource(branch.ToShortName(), branch.ToCanonicalName()),
                cancellationToken);

            // A null result means no branch matched, and the caller gets a typed not-found error
            // instead of a null response.
            if (branch is null)
            {
                throw new EntityNotFoundException($"No branch with the name '{request.BranchName}' exists in the repository")
                    .WithEntityType<CalvaDor.MessageContracts.Git.GitBranch>().WithEntityName<CalvaDor.MessageContracts.Git.GitBranch>(request.BranchName);
            }

            return branch;
        }
    }
}
