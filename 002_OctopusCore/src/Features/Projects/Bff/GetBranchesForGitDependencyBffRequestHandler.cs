/*
 * Lists every branch of a Git dependency's repository, for projects stored either in the database
 * or in Git. Each Handle overload validates the request, loads the project and rejects a request
 * whose route doesn't match the project's storage. It then hands a project reference and two
 * callbacks to GetGitResources. One callback fetches all branches with the credential the
 * retriever supplies, and the other maps each branch to a GitBranchResource holding its short and
 * canonical names.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Git;
using Octopus.Git.Credentials;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Bff
{
    public class GetBranchesForGitDependencyBffRequestHandler :
        IHandleRequest<GetBranchesForGitDependencyBffInDatabaseRequest, GetBranchesForGitDependencyBffInDatabaseResponse>,
        IHandleRequest<GetBranchesForGitDependencyBffInGitRequest, GetBranchesForGitDependencyBffInGitResponse>
    {
        readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;
        readonly GitResourcesForGitDependencyRetriever gitResourceRetriever;
        readonly IGitRefResolver gitRefResolver;

        public GetBranchesForGitDependencyBffRequestHandler(
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore,
            GitResourcesForGitDependencyRetriever gitResourceRetriever,
            IGitRefResolver gitRefResolver)
        {
            this.projectStore = projectStore;
            this.gitResourceRetriever = gitResourceRetriever;
            this.gitRefResolver = gitRefResolver;
        }

        public async Task<GetBranchesForGitDependencyBffInDatabaseResponse> Handle(GetBranchesForGitDependencyBffInDatabaseRequest request, CancellationToken cancellationToken)
        {
            // The validation and storage check come before the branch listing, so a project on the
            // wrong route fails before any repository is contacted.
            request.Validate();

            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfInGit();

            var branches = await gitResourceRetriever.GetGitResources(
                new DatabaseProjectReference(project),
                request,
                async (gitRepositoryReferences, credential, ct) => await gitRepositoryReferences.Branches(credential, ct),
                branch => new GitBranchResource(branch.ToShortName(), branch.ToCanonicalName()),
                cancellationToken);

            return new GetBranchesForGitDependencyBffInDatabaseResponse(branches);
        }

        public async Task<GetBranchesForGitDependencyBffInGitResponse> Handle(GetBranchesForGitDependencyBffInGitRequest request, CancellationToken cancellationToken)
        {
            request.Validate(request.GitRef);

            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfInDatabase();

            // The request's ref is resolved before the lookup, so the GitProjectReference carries
            // the resolved form. The listing callbacks that follow are the same ones the database
            // route uses.
            var resolvedGitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
            var branches = await gitResourceRetriever.GetGitResources(
                new GitProjectReference(project, resolvedGitRef),
                request,
                async (gitRepositoryReferences, credential, ct) => await gitRepositoryReferences.Branches(credential, ct),
                branch => new GitBranchResource(branch.ToShortName(), branch.ToCanonicalName()),
                cancellationToken);

            return new GetBranchesForGitDependencyBffInGitResponse(branches);
        }
    }
}
