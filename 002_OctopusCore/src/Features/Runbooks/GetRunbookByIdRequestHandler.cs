/*
 * Serves single-runbook lookups in two ways: one handler reads a runbook from the database by id,
 * and the other reads it by id within a resolved Git ref. Each path checks how the owning project
 * persists its runbooks and throws a route error when the request uses the wrong route. Both map
 * the runbook they find to a resource with the canonical tag name mapper.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Tags;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.RunbookMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;

namespace Octopus.Core.Features.Runbooks
{
    public class GetRunbookByIdRequestHandler : IHandleRequest<GetRunbookByIdInDatabaseRequest, GetRunbookByIdInDatabaseResponse>, IHandleRequest<GetRunbookByIdInGitRequest, GetRunbookByIdInGitResponse>
    {
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        private readonly IGitRefResolver gitRefResolver;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public GetRunbookByIdRequestHandler(
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IGitRefResolver gitRefResolver,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.runbookDocumentStore = runbookDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<GetRunbookByIdInDatabaseResponse> Handle(GetRunbookByIdInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(request.Id.Value), cancellationToken);
            // The project match is checked before the project is loaded, so a mismatched ProjectId
            // fails without a second read.
            ThrowEntityNotFoundIfProjectNotMatched(request.ProjectId, runbook);

            // The project is loaded from the runbook's own ProjectId rather than the request's,
            // and the previous check has already matched the two when the request supplies one.
            var project =  await projectDocumentStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            return new GetRunbookByIdInDatabaseResponse(runbook.ToRunbookResource(canonicalTagNameMapper));
        }

        public async Task<GetRunbookByIdInGitResponse> Handle(GetRunbookByIdInGitRequest request, CancellationToken cancellationToken)
        {
            var project =  await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);

            // This runs before the Git ref is resolved, so if it throws, no resolution takes
            // place.
            project.ThrowVersionControlledRouteErrorIfInDatabase();

            // The ref is resolved with the request's ProjectId, while the lookup key below uses
            // the loaded project's Id.
            var resolvedGitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

            var runbookGitContext = new RunbookGitId(project.Id.ToProjectId(), resolvedGitRef, request.Id.Value);

            var gitRunbook = await runbookDocumentStore.GetAsync(runbookGitContext, cancellationToken);

            return new GetRunbookByIdInGitResponse(gitRunbook.ToRunbookResource(canonicalTagNameMapper));
        }

        static void ThrowEntityNotFoundIfProjectNotMatched(ProjectId projectId, Runbook runbook)
        {
            // A null ProjectId leaves the request unscoped, so any runbook passes.
            if (projectId == null) return;

            // On a mismatch, the error reports a missing Project carrying the runbook's project
            // id, so a runbook from another project is answered as not found.
            if (projectId != runbook.ProjectId)
            {
                throw new EntityNotFoundException()
                    .WithEntityType<Project>()
                    .WithEntityId(runbook.ProjectId);
            }
        }
    }
}
