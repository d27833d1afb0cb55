using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.Updaters
{
    using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;
    /// <summary>
    /// Keeps the versioning donor package in deployment settings pointing at a real action and
    /// package after a step is renamed or its packages change.
    /// </summary>
    class HealDeploymentSettingsActionPackage : IHandleEvent<DeploymentProcessStepActionNameChangedEventV3>, IHandleEvent<DeploymentProcessStepActionPackagesChangedEventV3>
    {
        readonly IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IChangesProvider changesProvider;
        private readonly IProcessTemplateStepExpander processTemplateStepExpander;

        public HealDeploymentSettingsActionPackage(IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore, 
            IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore, 
            IChangesProvider changesProvider, 
            IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.changesProvider = changesProvider;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        public async Task Handle(DeploymentProcessStepActionNameChangedEventV3 e, CancellationToken cancellationToken)
        {
            // Only the current process is needed here, because the old action is identified by its
            // ID rather than its name.
            var newProcess = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId).CurrentValue;
            var expandedProcess = await processTemplateStepExpander.TryExpand(newProcess, cancellationToken);
            var newAction = expandedProcess.GetAllResolvedActions().First(a => a.Id == e.NewActionId);
            
            await HealPackages(
                e.ProcessId,
                e.ProjectId,
                e.OldActionId,
                newAction,
                true, // HealDeploymentSettingsActionPackage always uses step name change logic
                cancellationToken);
        }

        public async Task Handle(DeploymentProcessStepActionPackagesChangedEventV3 e, CancellationToken cancellationToken)
        {
            var processEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);
            var toDocument = processEntry.CurrentValue;
            var expandedProcess = await processTemplateStepExpander.TryExpand(toDocument, cancellationToken);

            var newAction = expandedProcess.GetAllResolvedActions().First(a => a.Id == e.NewActionId);
            // The package-change event supplies no project ID, so it is read from the process
            // document.
            var projectId = toDocument.GetProjectId();

            await HealPackages(
                e.ProcessId,
                projectId,
                e.OldActionId,
                newAction,
                false, // package changes do not use the step name change logic
                cancellationToken);
        }

        async Task HealPackages(
            DeploymentProcessIdentifier processId,
            ProjectId projectId, 
            string? oldActionId,
            DeploymentAction newAction,
            bool isStepNameChange,
            CancellationToken cancellationToken)
        {
            // The process is loaded from the store again rather than taken from the change
            // tracker, and it is used to resolve whatever the donor package currently references.
            var process = await deploymentProcessDocumentStore.GetAsync(processId, cancellationToken);
            // We need to expand the process to get child step actions
            var expandedProcess = await processTemplateStepExpander.TryExpand(process, cancellationToken);
            
            // Determine which deployment settings to update
            // Database projects: update main branch ID based on project ID
            // Git projects: update specific branch based on process ID
            DeploymentSettingsIdentifier deploymentSettingsId;
            // The settings document must match the process's storage: a Git process maps to
            // settings on the same Git ref, while a database process maps to the project's single
            // settings document.
            if (processId is DeploymentProcessGitId gitProcessId)
            {
                // Git project: update specific branch (main, feature branch, etc.)
                deploymentSettingsId = new DeploymentSettingsGitId(projectId, gitProcessId.GitRef);
            }
            else
            {
                // Database project: update main branch (uses project ID)
                deploymentSettingsId = DeploymentSettingsDatabaseId.DeriveFromProjectId(projectId);
            }
            var deploymentSettings = await deploymentSettingsDocumentStore.GetAsync(deploymentSettingsId, cancellationToken);

            var originalPackage = deploymentSettings.VersioningStrategy.DonorPackage;

            // package donor does not exist on deployment settings
            // meaning that it's not configured so we skip healing
            if (originalPackage == null)
            {
                return;
            }

            // Check if the donor package references the action with the old ID
            var originalAction = expandedProcess.GetAllResolvedActions().GetOrNullByIdOrName(originalPackage.DeploymentActionId);
            // The donor may name its action by ID or by name. If it resolves to no action, the old
            // action ID stands in. Healing only continues when that ID equals the new action's ID,
            // so unrelated donors are never rewritten.
            if (!string.Equals(originalAction?.Id ?? oldActionId, newAction.Id))
            {
                return;
            }

            // A rename keeps the donor's package where possible, whereas a package change goes
            // straight to re-resolving the package reference.
            deploymentSettings.VersioningStrategy.DonorPackage = isStepNameChange
                ? HealForStepNameChange(newAction, originalPackage)
                : HealPackageReference(newAction, originalPackage);

            await deploymentSettingsDocumentStore.Update(deploymentSettings, cancellationToken);
        }

        // existing logic to push old action name to the new package ref
        static DeploymentActionPackage HealForStepNameChange(DeploymentAction newAction, DeploymentActionPackage originalPackage)
        {
            // The quickest outcome is that the package still exists on the action, so only the
            // action name needs replacing.
            if (newAction.HasPackage(originalPackage))
            {
                return newAction.ToNamedPackage(originalPackage);
            }
            
            // a package exists so we reference the first one
            if (newAction.Packages.Any())
            {
                var pkgRef = newAction.Packages.First();
                // Falls back to the action's first package, so the donor keeps pointing at some
                // package rather than losing its reference.
                return new DeploymentActionPackage(newAction.Name, pkgRef.Name);
            }

            // this is not a valid donor package so we fall back on the pkg ref id healing logic
            return HealPackageReference(newAction, originalPackage);
        }

        // Applies name healing logic to the PACKAGE REF on the step
        static DeploymentActionPackage HealPackageReference(DeploymentAction action, DeploymentActionPackage originalPackage)
        {
            // Deploy-release actions have no package to reference, so the donor names only the
            // action.
            if (action.IsDeployReleaseAction())
            {
                return new DeploymentActionPackage(action.Name, null);
            }

            if (originalPackage.PackageReferenceId is not null && action.Packages.Any())
            {
                // attempt to lookup by package step name since the ID typically resembles the step ID
                var trialPkg = action.Packages.TryGetByIdOrName(originalPackage.PackageReferenceId.Value);
                // A failed lookup falls through to the healing lookup below instead of returning.
                if (trialPkg is ISuccessResult<PackageReference> stillExists)
                {
                    return new DeploymentActionPackage(action.Name, stillExists.Value.Name);
                }
            }

            // if we can't resolve the reference by name then we check if the ID is recognized as the only package on the action
            var pkgRef = action.GetPackageReferenceWithHealing(originalPackage.PackageReferenceId);
            // pkgRef can be null, which leaves a donor with the action name but no package
            // reference.
            return new DeploymentActionPackage(action.Name, pkgRef?.Name);
        }
    }
}
