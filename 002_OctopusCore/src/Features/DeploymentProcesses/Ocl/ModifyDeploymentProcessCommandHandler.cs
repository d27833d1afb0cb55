/*
 * Handles two commands that replace a project's deployment process steps: one for projects stored
 * in the database and one for projects stored in Git. Each public Handle loads the project and
 * rejects it if it is stored the other way. It then wraps the project in a matching project
 * reference; the Git path first resolves the requested ref and records a commit message. Both
 * paths then share HandleInternal, which loads the current process and runs its guard checks. It
 * then builds the replacement from the command, updates and validates the loaded process, saves it
 * and maps it back to a resource.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.MessageContracts;
using Octopus.Core.Features.DeploymentProcesses.Ocl.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings;
using DeploymentProcessMappings = Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Features.Projects.Updaters;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentProcesses.Ocl;

public class ModifyDeploymentProcessCommandHandler : IHandleCommand<ModifyDeploymentProcessInDatabaseCommand, ModifyDeploymentProcessInDatabaseResponse>,
                                                     IHandleCommand<ModifyDeploymentProcessInGitCommand, ModifyDeploymentProcessInGitResponse>

{
    /// <summary>
    /// Shared transaction metadata; the Git handler writes the commit message here before the
    /// process is updated and stored.
    /// </summary>
    readonly IGitTransactionMetadata gitTransactionMetadata;
    readonly IGitRefResolver gitRefResolver;
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IDocumentStore<Feed, string> feedDocumentStore;
    readonly DeploymentProcessUpdaterAndValidator deploymentProcessUpdaterAndValidator;
    readonly DeploymentProcessMappings.ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;

    public ModifyDeploymentProcessCommandHandler(
        DeploymentProcessMappings.ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator,
        DeploymentProcessUpdaterAndValidator deploymentProcessUpdaterAndValidator,
        IDocumentStore<Feed, string> feedDocumentStore,
        IDocumentStore<Project, string> projectDocumentStore,
        IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
        IGitRefResolver gitRefResolver,
        IGitTransactionMetadata gitTransactionMetadata)
    {
        this.resourceCreator = resourceCreator;
        this.deploymentProcessUpdaterAndValidator = deploymentProcessUpdaterAndValidator;
        this.feedDocumentStore = feedDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.gitRefResolver = gitRefResolver;
        this.gitTransactionMetadata = gitTransactionMetadata;
    }

    public async Task<ModifyDeploymentProcessInDatabaseResponse> Handle(ModifyDeploymentProcessInDatabaseCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        // This is the database route, so a project that is under version control is rejected here
        // before any process is read.
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        var databaseProjectReference = new DatabaseProjectReference(project);

        return new ModifyDeploymentProcessInDatabaseResponse(await HandleInternal(databaseProjectReference, command, cancellationToken));
    }

    public async Task<ModifyDeploymentProcessInGitResponse> Handle(ModifyDeploymentProcessInGitCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
        // Mirror of the database route: a project still stored in the database is rejected on this
        // Git route.
        project.ThrowVersionControlledRouteErrorIfInDatabase();

        // The command's ref is resolved for this project before the update runs, and the resolved
        // ref goes into the GitProjectReference that HandleInternal reads through.
        var resolvedGitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);

        // A null, empty or whitespace description falls back to the default message; it is set
        // before HandleInternal so it is in place when the process is written.
        gitTransactionMetadata.SetCommitMessage(
            command.ChangeDescription.NullIfNullOrWhitespace() ?? "Update deployment process");

        return new ModifyDeploymentProcessInGitResponse(await HandleInternal(new GitProjectReference(project, resolvedGitRef), command, cancellationToken));
    }

    /// <summary>
    /// Shared by both routes: the ProjectReference decides which process is loaded and written,
    /// while the checks, the merge and the save are identical for database and Git projects.
    /// </summary>
    private async Task<DeploymentProcessResource> HandleInternal(ProjectReference projectReference,
        IModifyDeploymentProcessCommand command, CancellationToken cancellationToken)
    {
        var deploymentProcess = await deploymentProcessDocumentStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);

        // Frozen processes are refused before the version or step checks run.
        if (deploymentProcess.IsFrozen)
        {
            throw new ProcessIsFrozenException();
        }

        // Optimistic concurrency: the command must carry the version it was based on, e.g. stored
        // version 5 and command version 4 throws, so an edit made against a stale copy cannot
        // overwrite newer changes.
        if (deploymentProcess.Version != command.Version)
        {
            throw new ProcessVersionIsOutdatedException();
        }

        // An existing process that already uses process templates cannot be edited through this
        // path at all.
        if (deploymentProcess.GetV1Steps().Any(s => s.IsProcessTemplateStep()))
        {
            throw new DomainException(
                "The deployment process being modified contains process template usages which cannot be modified by this API. " +
                "If you want to modify this deployment process via the API, remove any used process templates via the UI.");
        }

        // Incoming steps are checked too, so templates cannot be added through this path either.
        if (command.Steps.Any(s => s.IsProcessTemplateStep()))
        {
            throw new DomainException(
                "This API does not support using process templates in deployment processes. If you want to use process templates " +
                "in this deployment process, you must make modifications via the UI.");
        }

        // The command's Version and LastSnapshotId are carried over, and Steps are filled just
        // below by replacing the whole collection.
        var updatedDeploymentProcess = new DeploymentProcessV2Resource
        {
            SpaceId = command.SpaceId,
            ProjectId = command.ProjectId,
            Version = command.Version,
            LastSnapshotId = command.LastSnapshotId
        };
        updatedDeploymentProcess.Steps.ReplaceAll(command.Steps);

        // Action package properties are filled in from the existing process and the feed store
        // before validation, so the validator sees the completed values.
        ProcessPackageBackwardsCompatibility.PolyfillActionPackageProperties(
            updatedDeploymentProcess,
            deploymentProcess,
            feedDocumentStore);

        // Receives both the loaded process and the new resource; afterwards the loaded object is
        // what gets saved and returned, so the changes have to land on it here.
        var validationResult =
            await deploymentProcessUpdaterAndValidator.UpdateAndValidate(deploymentProcess, updatedDeploymentProcess, projectReference, cancellationToken);

        // When validation fails the result is wrapped in a ValidationException and nothing is
        // saved.
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult);
        }

        await deploymentProcessDocumentStore.Update(deploymentProcess, cancellationToken);

        // The response is mapped from the process that was just stored, not from the command's
        // resource.
        return resourceCreator.Create(deploymentProcess);
    }
}
