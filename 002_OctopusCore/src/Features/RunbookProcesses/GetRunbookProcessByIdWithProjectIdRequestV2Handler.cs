/*
 * Reads a runbook process for a given project from either the database or Git. Both paths first
 * load the project and run a storage check that matches their route. The database path then loads
 * by database id and checks that the process belongs to the project. The Git path resolves the ref
 * and loads by an id that already includes the project.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.RunbookProcesses
{
    public class GetRunbookProcessByIdWithProjectIdRequestV2Handler(
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        ICreateRunbookProcessV2ResourceFromRunbookProcess resourceCreator,
        IGitRefResolver gitRefResolver)
        :
            IHandleRequest<GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2, GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2>,
            IHandleRequest<GetRunbookProcessByIdWithProjectIdInGitRequestV2, GetRunbookProcessByIdWithProjectIdInGitResponseV2>
    {
        public async Task<GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2> Handle(GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2 request, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            // The project's storage check runs before the process is read, so its error takes
            // precedence over any lookup failure.
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(request.Id.Value), cancellationToken);

            // A process id that belongs to another project is reported as not found, so this route
            // cannot read a process outside the requested project.
            if (runbookProcess.ProjectId != request.ProjectId)
                throw new EntityNotFoundException().WithEntityType<Project>().WithEntityId(request.ProjectId).WithEntityType<RunbookProcess>();

            return new GetRunbookProcessByIdWithProjectIdInDatabaseResponseV2(resourceCreator.Create(runbookProcess));
        }

        public async Task<GetRunbookProcessByIdWithProjectIdInGitResponseV2> Handle(GetRunbookProcessByIdWithProjectIdInGitRequestV2 request, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();

            // The requested GitRef is resolved first, and the resolved form is what goes into the
            // Git id.
            var resolvedGitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);

            // No project comparison follows, because request.ProjectId is part of the Git id
            // itself.
            var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessGitId(request.ProjectId, resolvedGitRef, request.Id.Value), cancellationToken);

            return new GetRunbookProcessByIdWithProjectIdInGitResponseV2(resourceCreator.Create(runbookProcess));
        }
    }
}
