/*
 * Reads one runbook process for a project, with one handler for processes kept in the database and
 * one for processes kept in git. Each handler first loads the project and checks that the route
 * matches where that project's runbooks live, then fetches the process and maps it through
 * resourceCreator. The database path also rejects a process that belongs to another project. The
 * git path resolves the request's ref first and puts the project into the process id itself.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.RunbookProcesses.Bff;

public class GetRunbookProcessByIdWithProjectIdV2BffRequestHandler(
    ICreateRunbookProcessResourceFromRunbookProcess resourceCreator,
    IReadOnlyDocumentStore<Project, string> projectStore,
    IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
    IGitRefResolver gitRefResolver)
    : IHandleRequest<GetRunbookProcessByIdWithProjectIdV2BffInDatabaseRequest, GetRunbookProcessByIdWithProjectIdV2BffInDatabaseResponse>,
        IHandleRequest<GetRunbookProcessByIdWithProjectIdV2BffInGitRequest, GetRunbookProcessByIdWithProjectIdV2BffInGitResponse>
{
    public async Task<GetRunbookProcessByIdWithProjectIdV2BffInDatabaseResponse> Handle(
        GetRunbookProcessByIdWithProjectIdV2BffInDatabaseRequest request,
        CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        // The storage check runs before any process lookup, so a git-backed project sent to the
        // database route fails here.
        project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

        var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(request.Id.Value), cancellationToken);

        // A database id names the process without its project, so ownership is checked here. A
        // process from another project is reported as not found.
        if (runbookProcess.ProjectId != request.ProjectId)
            throw new EntityNotFoundException().WithEntityType<Project>().WithEntityId(request.ProjectId).WithEntityType<RunbookProcess>();

        var result = resourceCreator.Create(runbookProcess);
        return new GetRunbookProcessByIdWithProjectIdV2BffInDatabaseResponse(result);
    }

    public async Task<GetRunbookProcessByIdWithProjectIdV2BffInGitResponse> Handle(GetRunbookProcessByIdWithProjectIdV2BffInGitRequest request, CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(request.ProjectId.Value, cancellationToken);
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The request's unknown ref is turned into a concrete ref before the git id is built from
        // it.
        var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
        // The project id is part of this key, so no separate ownership check follows.
        var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessGitId(request.ProjectId, gitRef, request.Id.Value), cancellationToken);

        var result = resourceCreator.Create(runbookProcess);
        return new GetRunbookProcessByIdWithProjectIdV2BffInGitResponse(result);
    }
}
