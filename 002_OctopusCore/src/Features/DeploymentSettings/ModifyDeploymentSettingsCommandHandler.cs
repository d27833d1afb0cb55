/*
 * Replaces a project's deployment settings from a modify command, for projects stored in the
 * database and projects stored in Git. Each entry loads the project, checks that its storage mode
 * matches the route and builds a project reference. The Git entry also resolves the ref and sets
 * the commit message. HandleInternal then loads the deployment process, expands template steps,
 * and checks that any donor step name exists in the expanded process. It then assigns every mapped
 * field directly from the command, saves the settings and returns the mapped resource. Because
 * values are assigned directly rather than compared, a null in the command replaces the stored
 * value.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Git;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentSettings;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.DeploymentSettings;

public class ModifyDeploymentSettingsCommandHandler :
    IHandleCommand<ModifyDeploymentSettingsInDatabaseCommand, ModifyDeploymentSettingsInDatabaseResponse>,
    IHandleCommand<ModifyDeploymentSettingsInGitCommand, ModifyDeploymentSettingsInGitResponse>
{
    private readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;
    private readonly IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    private readonly IDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
    private readonly ICreateDeploymentSettingsResourceFromDeploymentSettings resourceCreator;
    private readonly IProcessTemplateStepExpander processTemplateStepExpander;
    private readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
    private readonly IGitRefResolver gitRefResolver;
    private readonly IGitTransactionMetadata gitTransactionMetadata;

    public ModifyDeploymentSettingsCommandHandler(
        IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore,
        IReadOnlyDocumentStore<Model.Projects.DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        IDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
        ICreateDeploymentSettingsResourceFromDeploymentSettings resourceCreator, IGitRefResolver gitRefResolver,
        IGitTransactionMetadata gitTransactionMetadata, IProcessTemplateStepExpander processTemplateStepExpander,
        IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
    {
        this.projectStore = projectStore;
        this.deploymentProcessStore = deploymentProcessStore;
        this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
        this.resourceCreator = resourceCreator;
        this.gitRefResolver = gitRefResolver;
        this.gitTransactionMetadata = gitTransactionMetadata;
        this.processTemplateStepExpander = processTemplateStepExpander;
        this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
    }

    public async Task<ModifyDeploymentSettingsInDatabaseResponse> Handle(ModifyDeploymentSettingsInDatabaseCommand command,
        CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
        project.ThrowNonVersionControlledRouteErrorIfInGit();
        var response = await HandleInternal(new DatabaseProjectReference(project), command, cancellationToken);
        return new ModifyDeploymentSettingsInDatabaseResponse(response);
    }

    public async Task<ModifyDeploymentSettingsInGitResponse> Handle(ModifyDeploymentSettingsInGitCommand command,
        CancellationToken cancellationToken)
    {
        var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
        project.ThrowVersionControlledRouteErrorIfInDatabase();
        var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
        // A blank or whitespace-only change description falls back to the default message. It is
        // set before HandleInternal saves the settings.
        gitTransactionMetadata.SetCommitMessage(command.ChangeDescription.NullIfNullOrWhitespace() ?? "Update deployment settings");
        var response = await HandleInternal(new GitProjectReference(project, gitRef), command, cancellationToken);
        return new ModifyDeploymentSettingsInGitResponse(response);
    }

    private async Task<DeploymentSettingsResource> HandleInternal(ProjectReference projectReference,
        IModifyDeploymentSettingsCommand command, CancellationToken cancellationToken)
    {
        Model.Projects.DeploymentProcess deploymentProcess;
        // A project counts as templated only when it has both a template slug and a version
        // constraint. Only then is the process taken from the template snapshot instead of the
        // project's stored process.
        if (projectReference.ProjectTemplateSlug != null && projectReference.ProjectTemplateVersionUpgradeConstraint is not null)
        {
            deploymentProcess = await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference, cancellationToken);
        }
        else
        {
            deploymentProcess = await deploymentProcessStore.GetAsync(projectReference.DeploymentProcessId, cancellationToken);
        }

        Model.Projects.DeploymentProcess expandedDeploymentProcess;
        try
        {
            // The donor step check and the donor mapping below both work on this expanded process,
            // not on the raw one.
            expandedDeploymentProcess = await processTemplateStepExpander.Expand(deploymentProcess, cancellationToken);
        }
        catch (ProcessTemplateUnsharedException e)
        {
            // The exception is rethrown as a DomainException with a hint appended, and the
            // original is kept as the inner exception.
            throw new DomainException(e.Message + " To make changes in this project, remove the template from the process.", e);
        }
         
        // This runs before any store write, so an unknown donor step name causes no new settings
        // document to be added and no update to be made.
        AssertVersioningStrategyDonorPackageStepNameExists(command, expandedDeploymentProcess);

        var deploymentSettings = await MapToDeploymentSettings(projectReference, command, expandedDeploymentProcess, cancellationToken);
        await deploymentSettingsDocumentStore.Update(deploymentSettings, cancellationToken);
        return await resourceCreator.Create(deploymentSettings, cancellationToken);
    }

    private async Task<Model.Projects.DeploymentSettings> MapToDeploymentSettings(ProjectReference projectReference,
        IModifyDeploymentSettingsCommand command, IProcess deploymentProcess, CancellationToken cancellationToken)
    {
        // When no settings document exists yet, a new one is created and added as a system runner
        // first. It is then filled in here and saved by the Update call in HandleInternal.
        var deploymentSettings = await deploymentSettingsDocumentStore.GetOrNullAsync(projectReference.DeploymentSettingsId, cancellationToken);
        if (deploymentSettings == null)
        {
            deploymentSettings = new Model.Projects.DeploymentSettings(command.SpaceId, command.ProjectId, projectReference.DeploymentSettingsId);
            await deploymentSettingsDocumentStore.Add(deploymentSettings, CommandOptions.AsSystemRunner(null), cancellationToken);
        }

        // Each field assigned below is overwritten from the command. Only fields not assigned here
        // keep their stored values.
        deploymentSettings.VersioningStrategy = MapToVersioningStrategy(command, deploymentProcess);
        deploymentSettings.ConnectivityPolicy = MapToDeploymentConnectivityPolicy(command);
        deploymentSettings.DeploymentChangesTemplate = command.DeploymentChangesTemplate;
        deploymentSettings.ReleaseNotesTemplate = command.ReleaseNotesTemplate;
        deploymentSettings.DefaultGuidedFailureMode = command.DefaultGuidedFailureMode;
        deploymentSettings.DefaultToSkipIfAlreadyInstalled = command.DefaultToSkipIfAlreadyInstalled;
        deploymentSettings.ForcePackageDownload = command.ForcePackageDownload;
        deploymentSettings.FailTargetDiscovery = command.FailTargetDiscovery;
        return deploymentSettings;
    }

    private static void AssertVersioningStrategyDonorPackageStepNameExists(IModifyDeploymentSettingsCommand command, IProcess deploymentProcess)
    {
        // Only the explicit donor package reference is checked. A null or empty value skips the
        // check entirely.
        var stepName = command.VersioningStrategy?.DonorPackage?.DeploymentAction;
        // A step counts as existing when any of its actions matches the reference. The check scans
        // every action of every resolved step, and the error message quotes the requested name.
        if (!string.IsNullOrEmpty(stepName?.Value)
            && !deploymentProcess.GetResolvedSteps().Any(step => step.Actions
                .Any(action => action.IsMatch(stepName))))
        {
            throw new DomainException($"A step with the name '{stepName.Value}' does not exist");
        }
    }

    private static VersioningStrategy MapToVersioningStrategy(IModifyDeploymentSettingsCommand command,
        IProcess deploymentProcess)
    {
        // When the command has no versioning strategy, the stored one is reset to a new default
        // strategy.
        if (command.VersioningStrategy == null)
        {
            return new VersioningStrategy();
        }
        // Any non-null donor action value, even an empty one, together with a non-blank template
        // is rejected.
        if (command.VersioningStrategy.DonorPackage?.DeploymentAction?.Value != null 
            && !string.IsNullOrWhiteSpace(command.VersioningStrategy.Template))
        {
            throw new DomainException("Only one of either a donor package step or a version template may be provided.");
        }
        var versioningStrategy = new VersioningStrategy
        {
            Template = command.VersioningStrategy.Template
        };

        var donorPackageResource = command.VersioningStrategy.DonorPackage;
        // With no donor package, this is a template-only strategy.
        if (donorPackageResource == null)
        {
            return versioningStrategy;
        }

        versioningStrategy.DonorPackage = MapToDonorPackage(deploymentProcess, donorPackageResource);
        return versioningStrategy;
    }

    private static DeploymentActionPackage MapToDonorPackage(IProcess deploymentProcess,
        DeploymentActionPackageResource deploymentActionPackageResource)
    {
        // The donor action is looked up among all resolved actions of the expanded process.
        var deploymentAction =
            deploymentProcess.GetAllResolvedActions().GetByIdOrName(deploymentActionPackageResource.DeploymentAction);
        PackageReference packageReference = null;
        if (deploymentAction.Packages.Any() && deploymentActionPackageResource.PackageReference != null)
        {
            // If the named package is not found on the action, the action's first package is used
            // instead of failing. When the command names no package, the reference stays null.
            if (deploymentAction.Packages.TryGetByIdOrName(deploymentActionPackageResource.PackageReference.Value) is Octopus.Data.ISuccessResult<PackageReference> value)
                packageReference = value.Value;
            else
                packageReference = deploymentAction.Packages.FirstOrDefault();
        }

        return new DeploymentActionPackage(
            deploymentAction.Id.ToDeploymentActionIdOrName(),
            packageReference?.Id.ToPackageReferenceIdOrName());
    }

    private static DeploymentConnectivityPolicy MapToDeploymentConnectivityPolicy(IModifyDeploymentSettingsCommand command)
    {
        // The command must carry a connectivity policy, because it is dereferenced here without a
        // null check.
        return new DeploymentConnectivityPolicy
        {
            SkipMachineBehavior = command.ConnectivityPolicy.SkipMachineBehavior,
            TargetRoles = command.ConnectivityPolicy.TargetRoles.Clone(),
            AllowDeploymentsToNoTargets = command.ConnectivityPolicy.AllowDeploymentsToNoTargets,
            ExcludeUnhealthyTargets = command.ConnectivityPolicy.ExcludeUnhealthyTargets
        };
    }
}
