/*
 * Lists the tags of a project's Git dependency for two kinds of project: one stored in the
 * database and one kept under version control. Both handlers validate the request, load the
 * project and reject it if it belongs to the other route. They then hand the shared retriever a
 * tag-listing callback and a projection to GitTagResource. The version-controlled path also
 * resolves the requested Git ref first and passes the resolved ref along with the project.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Git;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories.References;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Bff
{
    public class GetTagsForGitDependencyBffRequestHandler : IHandleRequest<GetTagsForGitDependencyBffInDatabaseRequest, GetTagsForGitDependencyBffInDatabaseResponse>,
                                                            IHandleRequest<GetTagsForGitDependencyBffInGitRequest, GetTagsForGitDependencyBffInGitResponse>
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly GitResourcesForGitDependencyRetriever gitResourceRetriever;
        private readonly IGitRefResolver gitRefResolver;

        public GetTagsForGitDependencyBffRequestHandler(
            IReadOnlyDocumentStore<Project, string> projectStore,
            GitResourcesForGitDependencyRetriever gitResourceRetriever,
            IGitRefResolver gitRefResolver)
        {
            this.projectStore = projectStore;
            this.gitResourceRetriever = gitResourceRetriever;
            this.gitRefResolver = gitRefResolver;
        }

        public async Task<GetTagsForGitDependencyBffInDatabaseResponse> Handle(GetTagsForGitDependencyBffInDatabaseRequest request, CancellationToken cancellationToken)
        {
            // This route carries no Git ref, so Validate receives null.
            request.Validate(null);

            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // Raises a routing error for a project kept in Git, so this handler continues only for
            // database projects.
            project.ThrowNonVersionControlledRouteErrorIfInGit();

            // The callback lists tags from the repository references using the supplied
            // credential. The projection keeps each tag's short and canonical names.
            return new GetTagsForGitDependencyBffInDatabaseResponse(
                await gitResourceRetriever.GetGitResources<CalvaDor.MessageContracts.Git.GitTag, GitTagResource>(
                    new DatabaseProjectReference(project),
                    request,
                    async (gitRepositoryReferences, credential, ct) => await gitRepositoryReferences.Tags(credential, ct),
                    tag => new GitTagResource(tag.ToShortName(), tag.ToCanonicalName()),
                    cancellationToken));
        }

        public async Task<GetTagsForGitDependencyBffInGitResponse> Handle(GetTagsForGitDependencyBffInGitRequest request, CancellationToken cancellationToken)
        {
            // Unlike the database route, the request's own Git ref is passed to Validate.
            request.Validate(request.GitRef);

            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfInDatabase();

            // The ref is resolved only after the route check passes, and the resolved value, not
            // the raw request ref, goes into GitProjectReference.
            var resolvedRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

            return new GetTagsForGitDependencyBffInGitResponse(
                await gitResourceRetriever.GetGitResources<CalvaDor.MessageContracts.Git.GitTag, GitTagResource>(
                    new GitProjectReference(project, resolvedRef),
                    request,
                    async (gitRepositoryReferences, credential, ct) => await gitRepositoryReferences.Tags(credential, ct),
                    tag => new GitTagResource(tag.ToShortName(), tag.ToCanonicalName()),
                    cancellationToken));
        }
    }
}
