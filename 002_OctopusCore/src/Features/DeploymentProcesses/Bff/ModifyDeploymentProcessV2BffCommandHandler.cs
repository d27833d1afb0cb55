/*
 * Applies a client's step edits to a project's deployment process through a database route and a
 * Git route. Each Handle loads the project, rejects it if its storage does not match the route,
 * and builds a project reference. The Git route also resolves the ref and sets the commit message
 * first. Both routes then call HandleInternal, which checks the frozen flag and the version and
 * copies the command's steps into a fresh resource. It then fills package properties, updates and
 * validates the stored model, saves it and maps it back.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.DeploymentProcesses.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings;
using DeploymentProcessMappings = Octopus.Core.Mapping.Mappings.DeploymentProcessMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Features.Projects.Updaters;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.DeploymentProcesses.Bff;

public class ModifyDeploymentProcessV2BffCommandHandler : IHandleCommand<ModifyDeploymentProcessV2BffInDatabaseCommand, ModifyDeploymentProcessV2BffInDatabaseResponse>,
                                                          IHandleCommand<ModifyDeploymentProcessV2BffInGitCommand, ModifyDeploymentProcessV2BffInGitResponse>
{
    readonly DeploymentProcessMappings.ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator;
    readonly DeploymentProcessUpdaterAndValidator deploymentProcessUpdaterAndValidator;
    readonly IDocumentStore<Feed, string> feedDocumentStore;
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    readonly IGitRefResolver gitRefResolver;
    /// <summary>
    /// Receives the commit message, which the Git route sets before HandleInternal saves the
    /// process.
    /// </summary>
    readonly IGitTransactionMetadata gitTransactionMetadata;

    public ModifyDeploymentProcessV2BffCommandHandler(DeploymentProcessMappings.ICreateDeploymentProcessResourceFromDeploymentProcess resourceCreator,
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

    public async Task<ModifyDeploymentProcessV2BffInDatabaseResponse> Handle(ModifyDeploymentProcessV2BffInDatabaseCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

        // Rejects Git-backed projects before the process is loaded or changed.
        project.ThrowNonVersionControlledRouteErrorIfInGit();

        var deploymentProcess =
            await HandleInternal(new DatabaseProjectReference(project), command, cancellationToken);

        return new ModifyDeploymentProcessV2BffInDatabaseResponse(deploymentProcess);
    }

    public async Task<ModifyDeploymentProcessV2BffInGitResponse> Handle(ModifyDeploymentProcessV2BffInGitCommand command, CancellationToken cancellationToken)
    {
        var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

        project.ThrowVersionControlledRouteErrorIfInDatabase();
        var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);

        // A blank or whitespace description falls back to the default, so "  " becomes "Update
        // deployment process". The message is set before HandleInternal runs, so it is in place by
        // the time Update is called.
        gitTransactionMetadata.SetCommitMessage(command.ChangeDescription.NullIfNullOrWhitespace() ?? "Update deployment process");

        var deploymentProcess =
            await HandleInternal(new GitProjectReference(project, gitRef), command, cancellationToken);

        return new ModifyDeploymentProcessV2BffInGitResponse(deploymentProcess);
    }

    async Task<CalvaDor.MessageContracts.Features.Projects.DeploymentProcessResource> HandleInternal(ProjectReference projectReference,
                                                                                                   IModifyDeploymentProcessV2BffCommand command,
                                                                                                   CancellationToken cancellationToken)
    {
        // The project reference picks which process document is loaded and later updated.
        var deploymentProcess = await deploymentProcessDocumentStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);

        // A frozen process is refused before the version is even compared.
        if (deploymentProcess.IsFrozen) throw new ProcessIsFrozenException();

        // This is an optimistic concurrency check. If the client read version 3 but the stored
        // process is now at 4, the edit is refused instead of overwriting newer steps.
        if (deploymentProcess.Version != command.Version) throw new ProcessVersionIsOutdatedException();

        // Only fields the command supplies go into the resource, and ChangeDescription is not
        // among them.
        var resource = new CalvaDor.MessageContracts.Features.Projects.DeploymentProcessV2Resource
        {
            SpaceId = command.SpaceId,
            ProjectId = command.ProjectId,
            Version = command.Version,
            LastSnapshotId = command.LastSnapshotId
        };

        // The new resource starts empty, so after this call it holds only the command's steps.
        // Steps the client left out are not carried over from the stored process here.
        resource.Steps.ReplaceAll(command.Steps);

        // This is called with both the resource and the stored process before validation, so
        // anything it fills in is part of what gets checked.
        ProcessPackageBackwardsCompatibility.PolyfillActionPackageProperties(resource, deploymentProcess, feedDocumentStore);

        // Applies the resource to the loaded model and returns a result, and the model is saved
        // only when that result is valid.
        var result = await deploymentProcessUpdaterAndValidator.UpdateAndValidate(deploymentProcess, resource, projectReference, cancellationToken);

        // Throwing here skips Update, so an invalid edit is never written to the store.
        if (!result.IsValid) throw new ValidationException(result);

        await deploymentProcessDocumentStore.Update(deploymentProcess, cancellationToken);

        // The response is mapped from the updated model, not echoed back from the command.
        return resourceCreator.Create(deploymentProcess);
    }
}
