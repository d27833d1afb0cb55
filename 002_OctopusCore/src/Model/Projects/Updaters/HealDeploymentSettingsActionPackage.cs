/*
 * Repairs the donor package that a project's deployment settings use for versioning when a
 * deployment action is renamed or its packages change. Both Handle overloads read the current
 * process from the change tracker, expand templates and find the new action by the event's
 * NewActionId. They pass it to HealPackages with a flag saying which event arrived. HealPackages
 * loads the stored process and the matching settings document and checks that the donor package
 * belongs to the changed action. It then replaces the donor through HealForStepNameChange or
 * HealPackageReference and saves the settings.
 */
using Octopus.Core.Features.Projects.Updaters.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.ChangeTracking;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using CalvaDor.Extensibility.HostServices.Model;

namespace Octopus.Core.Model.Projects.Updaters
{
    class HealDeploymentSettingsActionPackage
        : IHandleEvent<DeploymentProcessStepActionNameChangedEventV3>,
          IHandleEvent<DeploymentProcessStepActionPackagesChangedEventV3>
    {
        readonly IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        private readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IChangesProvider changesProvider;
        private readonly Octopus.Core.Features.ProcessTemplates.IProcessTemplateStepExpander processTemplateStepExpander;

        public HealDeploymentSettingsActionPackage(
            IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
            IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IChangesProvider changesProvider,
            Octopus.Core.Features.ProcessTemplates.IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.changesProvider = changesProvider;
            this.processTemplateStepExpander = processTemplateStepExpander;
        }

        public async Task Handle(DeploymentProcessStepActionNameChangedEventV3 e, CancellationToken cancellationToken)
        {
            var toDoc = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId).CurrentValue;
            var toExpandedProcess = await processTemplateStepExpander.TryExpand(toDoc, cancellationToken);
            var newAction = toExpandedProcess.GetAllResolvedActions().First(a => a.Id == e.NewActionId);

            await HealPackages(e.ProcessId, e.ProjectId, e.OldActionId, newAction, isStepNameChange: true, cancellationToken);
        }

        public async Task Handle(DeploymentProcessStepActionPackagesChangedEventV3 e, CancellationToken cancellationToken)
        {
            var processEntry = changesProvider.GetModifiedEntry<DeploymentProcess, DeploymentProcessIdentifier>(e.ProcessId);
            var toDoc = processEntry.CurrentValue;
            var toExpandedProcess = await processTemplateStepExpander.TryExpand(toDoc, cancellationToken);
            var newAction = toExpandedProcess.GetAllResolvedActions().First(a => a.Id == e.NewActionId);
            // The packages event supplies no project id here, so it is taken from the current
            // process document.
            var projectId = toDoc.GetProjectId();

            await HealPackages(e.ProcessId, projectId, e.OldActionId, newAction, isStepNameChange: false, cancellationToken: cancellationToken);
        }

        async Task HealPackages(
            DeploymentProcessIdentifier processId,
            ProjectId projectId,
            string oldActionId,
            DeploymentAction newAction,
            bool isStepNameChange,
            CancellationToken cancellationToken)
        {
            var process = await deploymentProcessDocumentStore.GetAsync(processId, cancellationToken);
            var expandedProcess = await processTemplateStepExpander.TryExpand(process, cancellationToken);

            // A Git-stored process maps to the settings at the same Git ref; any other identifier
            // maps to the database settings derived from the project id.
            DeploymentSettingsIdentifier identifier = processId switch
            {
                DeploymentProcessGitId gitId => new DeploymentSettingsGitId(projectId, gitId.GitRef),
                _ => DeploymentSettingsDatabaseId.DeriveFromProjectId(projectId)
            };

            var settings = await deploymentSettingsDocumentStore.GetAsync(identifier, cancellationToken);

            var donorPackage = settings.VersioningStrategy.DonorPackage;
            // Settings without a donor package have nothing to heal and are not saved.
            if (donorPackage is null)
                return;

            // The donor's action reference may be an id or a name. If it matches nothing in the
            // stored process, the event's old action id is used instead, so the check below then
            // compares oldActionId with the new action's id.
            var packageAction = expandedProcess.GetAllResolvedActions().GetOrNullByIdOrName(donorPackage.DeploymentActionId);
            var packageActionId = packageAction?.Id ?? oldActionId; // fall back to oldActionId
            // Only a donor tied to the changed action is rewritten; any other donor leaves the
            // settings untouched.
            if (!packageActionId.Equals(newAction.Id))
                return;

            settings.VersioningStrategy.DonorPackage = isStepNameChange
                ? HealForStepNameChange(newAction, donorPackage)
                : HealPackageReference(newAction, donorPackage);

            await deploymentSettingsDocumentStore.Update(settings, cancellationToken);
        }

        /// <summary>
        /// Keeps the same package under the action's new name when the action still has it.
        /// Otherwise it falls back to the action's first package, and it goes to
        /// HealPackageReference only when the action has no packages.
        /// </summary>
        static DeploymentActionPackage HealForStepNameChange(DeploymentAction newAction, DeploymentActionPackage originalPackage)
        {
            if (newAction.HasPackage(originalPackage))
                return newAction.ToNamedPackage(originalPackage);

            if (newAction.Packages.Any())
            {
                var firstPackage = newAction.Packages.First();
                return new DeploymentActionPackage(newAction.Name, firstPackage.Name);
            }

            return HealPackageReference(newAction, originalPackage);
        }

        /// <summary>
        /// Deploy-release actions get a donor with no package name. Otherwise the original
        /// reference id is looked up by id or name among the action's packages. When that fails,
        /// the action's healing lookup decides, and the package name is null if that lookup returns
        /// nothing.
        /// </summary>
        static DeploymentActionPackage HealPackageReference(DeploymentAction action, DeploymentActionPackage originalPackage)
        {
            if (action.IsDeployReleaseAction())
                return new DeploymentActionPackage(action.Name, null);

            if (originalPackage.PackageReferenceId != null && action.Packages.Any())
            {
                var result = action.Packages.TryGetByIdOrName(originalPackage.PackageReferenceId.Value);
                // Only a success result yields a package; any other result falls through to the
                // healing lookup below.
                if (result is Octopus.Data.ISuccessResult<PackageReference> successResult)
                    return new DeploymentActionPackage(action.Name, successResult.Value.Name);
            }

            var package = action.GetPackageReferenceWithHealing(originalPackage.PackageReferenceId);
            return new DeploymentActionPackage(action.Name, package?.Name);
        }
    }
}
