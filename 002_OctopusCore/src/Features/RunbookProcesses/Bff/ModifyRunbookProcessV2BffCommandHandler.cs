/*
 * Saves an edited runbook process, with one entry point for database storage and one for git
 * storage, and both end in HandlerInternal. Each entry point loads the project and checks that the
 * route matches where its runbooks live. The git entry point also resolves the ref and sets the
 * commit message before anything is written. HandlerInternal checks project ownership, applies
 * package compatibility, rejects frozen processes and stale versions, then has the updater apply a
 * V2 copy of the command to the loaded process and validate it. Only a valid result is written,
 * and the response is mapped from the updated document.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using Octopus.Core.Features.DeploymentProcesses;
using Octopus.Core.Features.RunbookProcesses.Bff.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Features.Projects.Updaters;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;

namespace Octopus.Core.Features.RunbookProcesses.Bff;

public class ModifyRunbookProcessV2BffCommandHandler(
    IRunbookProcessUpdaterAndValidator runbookProcessUpdaterAndValidator,
    IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
    IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
    IDocumentStore<Feed, string> feedDocumentStore,
    IDocumentStore<Project, string> projectDocumentStore,
    IGitRefResolver gitRefResolver,
    ICreateRunbookProcessResourceFromRunbookProcess resourceCreator,
    IGitTransactionMetadata gitTransactionMetadata
) : IHandleCommand<ModifyRunbookProcessV2BffInDatabaseCommand, ModifyRunbookProcessV2BffInDatabaseResponse>,
    IHandleCommand<ModifyRunbookProcessV2BffInGitCommand, ModifyRunbookProcessV2BffInGitResponse>
{
    public async Task<ModifyRunbookProcessV2BffInDatabaseResponse> Handle(ModifyRunbookProcessV2BffInDatabaseCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

        var id = new RunbookProcessDatabaseId(command.Id);
        var runbookProcess = await runbookProcessDocumentStore.GetAsync(id, cancellationToken);
        // The runbook id is taken from the stored process, not from the command, so a client
        // cannot point the update at another runbook.
        var runbookId = new RunbookDatabaseId(runbookProcess.RunbookId);

        var result = await HandlerInternal(runbookProcess, runbookId, command, new DatabaseProjectReference(project), cancellationToken);
        return new ModifyRunbookProcessV2BffInDatabaseResponse(result);
    }

    public async Task<ModifyRunbookProcessV2BffInGitResponse> Handle(ModifyRunbookProcessV2BffInGitCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();

        var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
        // The commit message is set before HandlerInternal writes anything.
        gitTransactionMetadata.SetCommitMessage(command.ChangeDescription ?? "Update runbook process");
        var runbookProcessId = new RunbookProcessGitId(command.ProjectId, gitRef, command.Id);
        var runbookProcess = await runbookProcessDocumentStore.GetAsync(runbookProcessId, cancellationToken);
        var runbookId = new RunbookGitId(command.ProjectId, gitRef, command.Id);

        var result = await HandlerInternal(runbookProcess, runbookId, command, new GitProjectReference(project, gitRef), cancellationToken);
        return new ModifyRunbookProcessV2BffInGitResponse(result);
    }

    async Task<RunbookProcessResource> HandlerInternal(RunbookProcess runbookProcess, RunbookIdentifier runbookId, RunbookProcessResource command, ProjectReference projectReference, CancellationToken cancellationToken)
    {
        // The loaded process must belong to the project named in the command; otherwise the
        // request is answered as not found.
        if (runbookProcess.ProjectId.Value != projectReference.Project.Id)
            throw new EntityNotFoundException().WithEntityType<Project>().WithEntityId(command.ProjectId).WithEntityType<RunbookProcess>();

        // This runs before the frozen and version checks and is given both the command and the
        // stored process, along with the feed store.
        ProcessPackageBackwardsCompatibility.PolyfillActionPackageProperties(command, runbookProcess, feedDocumentStore);

        if (runbookProcess.IsFrozen)
            throw new DomainException("You cannot modify this process because it is frozen. You'll need to create a new process instead.");

        // An optimistic concurrency check: if the stored process is at version 5 and the command
        // carries 4, someone saved in between and the request is rejected before anything changes.
        if (runbookProcess.Version != command.Version)
            throw new DomainException("Changes to this process could not be saved, because another user has made changes to the process between when you started editing and when you saved your changes. Please reload or open a new tab to make your changes.");

        var runbook = await runbookDocumentStore.GetAsync(runbookId, cancellationToken);
        // This mutates runbookProcess in place. The document is saved only when validation passes.
        // The V1 resource is copied into a V2 resource, the form the updater and validator take.
        var updatedRunbookProcess = new RunbookProcessV2Resource(command.Version)
        {
            Id = command.Id,
            SpaceId = command.SpaceId,
            ProjectId = command.ProjectId,
            RunbookId = command.RunbookId,
            LastSnapshotId = command.LastSnapshotId,
            Links = command.Links
        };
        // Steps are carried over one by one, in the same order. Both command constructors replace
        // null steps with an empty list.
        foreach (var step in command.Steps)
            updatedRunbookProcess.Steps.Add(step);
        var validationResult = await runbookProcessUpdaterAndValidator.UpdateAndValidate(runbookProcess, updatedRunbookProcess, projectReference, runbook, cancellationToken);

        // The whole FluentValidation result travels inside the exception, so the caller receives
        // each failure. No store update has run at this point.
        if (!validationResult.IsValid)
            throw new ValidationException(validationResult);

        // Reached only after the frozen check, the version check and validation have all passed.
        await runbookProcessDocumentStore.Update(runbookProcess, cancellationToken);

        // The response is mapped from the in-memory document the updater changed, not from a fresh
        // read of the store.
        return resourceCreator.Create(runbookProcess);
    }
}
