/*
 * Applies a modify-project command to a stored project and returns the refreshed project resource.
 * The handler loads the project and checks the license, persistence settings, project group,
 * lifecycle, template and library variable set rules. It then copies the command onto the project
 * in memory, saves it, and asks the tenant variable services to reconcile the old and new
 * templates and variable sets. For database-backed projects only, it also updates the separate
 * deployment settings document. Snapshots of templates, library variable set ids and a database
 * project reference are taken before mapping, because later steps compare against or resolve from
 * the pre-change state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.DeploymentSettings;
using Octopus.Core.Features.LibraryVariableSets;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Git.Settings;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.Events;
using Octopus.Core.Model.ProjectTags;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Git;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.CoreUtilities.Extensions;
using Octopus.TinyTypes;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.Exceptions;
using AutoDeployReleaseOverrideResource = CalvaDor.MessageContracts.Features.Projects.AutoDeployReleaseOverrideResource;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using ActionTemplateParameter = Octopus.Core.Model.Projects.ActionTemplateParameter;
using AutoDeployReleaseOverride = Octopus.Core.Model.Projects.AutoDeployReleaseOverride;
using GitPersistenceSettings = Octopus.Core.Model.Projects.GitPersistenceSettings;
using PersistenceSettings = Octopus.Core.Model.Projects.PersistenceSettings;

namespace Octopus.Core.Features.Projects
{
    /// <summary>
    /// Handles ModifyProjectCommand and returns a ModifyProjectResponse. Its only state is the
    /// injected collaborators, so one instance holds nothing between calls to Handle.
    /// </summary>
    public class ModifyProjectCommandHandler : IHandleCommand<ModifyProjectCommand, ModifyProjectResponse>
    {
        readonly IDocumentStore<Project, string> projectDocumentStore;
        /// <summary>
        /// Writable store for the deployment settings document. Handle reads and writes it only
        /// when the project uses database persistence, using an id derived from the project id.
        /// </summary>
        readonly IDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
        /// <summary>
        /// The read-only stores for project groups, lifecycles and library variable sets are used
        /// only for existence and content checks before the project is changed.
        /// </summary>
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Lifecycles.Lifecycle, string> lifecycleDocumentStore;
        readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
        readonly IReadOnlyDocumentStore<Model.Projects.Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IProcessTemplateStepExpander processTemplateStepExpander;
        readonly ICreateProjectResourceFromProject resourceCreator;
        readonly ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator;
        readonly IGitPersistenceSettingsValidator gitPersistenceSettingsValidator;
        readonly IDeploymentSettingsUpdater deploymentSettingsUpdater;
        readonly ReleaseCreationStrategyWillBeUpdatedRule releaseCreationStrategyWillBeUpdatedRule;
        readonly TenantVariableSensitivityConverter tenantVariableSensitivityConverter;
        readonly IDomainEventBroker domainEventBroker;
        readonly ILicenseChecker licenseChecker;
        readonly ISlugProvider<Project, string> slugProvider;
        readonly ITenantVariableRemover tenantVariableRemover;
        readonly ProjectTemplateVersionService projectTemplateVersionService;
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;
        readonly IMediator mediator;
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
        readonly ITagAssignmentValidator tagAssignmentValidator;

        public ModifyProjectCommandHandler(
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<Model.Projects.DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            IReadOnlyDocumentStore<Model.Lifecycles.Lifecycle, string> lifecycleDocumentStore,
            IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
            IReadOnlyDocumentStore<Model.Projects.Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IProcessTemplateStepExpander processTemplateStepExpander,
            ICreateProjectResourceFromProject resourceCreator,
            ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator,
            IDeploymentSettingsUpdater deploymentSettingsUpdater,
            ReleaseCreationStrategyWillBeUpdatedRule releaseCreationStrategyWillBeUpdatedRule,
            TenantVariableSensitivityConverter tenantVariableSensitivityConverter,
            IGitPersistenceSettingsValidator gitPersistenceSettingsValidator,
            IDomainEventBroker domainEventBroker,
            ILicenseChecker licenseChecker,
            ISlugProvider<Project, string> slugProvider,
            ITenantVariableRemover tenantVariableRemover,
            ProjectTemplateVersionService projectTemplateVersionService,
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
            IMediator mediator,
            IOctopusPrincipalInternal octopusPrincipal,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
            ITagAssignmentValidator tagAssignmentValidator,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.resourceCreator = resourceCreator;
            this.deploymentSettingsResourceCreator = deploymentSettingsResourceCreator;
            this.gitPersistenceSettingsValidator = gitPersistenceSettingsValidator;
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.processTemplateStepExpander = processTemplateStepExpander;
            this.domainEventBroker = domainEventBroker;
            this.licenseChecker = licenseChecker;
            this.slugProvider = slugProvider;
            this.tenantVariableRemover = tenantVariableRemover;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
            this.deploymentSettingsUpdater = deploymentSettingsUpdater;
            this.releaseCreationStrategyWillBeUpdatedRule = releaseCreationStrategyWillBeUpdatedRule;
            this.tenantVariableSensitivityConverter = tenantVariableSensitivityConverter;

            this.projectTemplateVersionService = projectTemplateVersionService;
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
            this.mediator = mediator;
            this.octopusPrincipal = octopusPrincipal;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
            this.tagAssignmentValidator = tagAssignmentValidator;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        /// <summary>
        /// Runs validation, then mapping, then saving, then tenant variable cleanup, then
        /// deployment settings, then the domain event, then the response. Every check up to the
        /// mapping call throws before the project is touched, but the deployment settings check
        /// further down runs after the project has been saved.
        /// </summary>
        public async Task<ModifyProjectResponse> Handle(ModifyProjectCommand command, CancellationToken cancellationToken) {
            var currentProject = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);

            // Deep copies are taken so the sensitivity conversion and the tenant variable removal
            // can compare the pre-change parameters, even if mapping alters the objects in the
            // live list.
            var unmodifiedProjectTemplates = currentProject.Templates.Select(t => t.DeepClone()).ToList();
            // ToList copies the id list, so reassigning the project's included sets during mapping
            // does not change this snapshot.
            var unmodifiedIncludedLibraryVariableSets = currentProject.IncludedLibraryVariableSetIds.ToList();

            // Only the transition from disabled to enabled is license-checked. Keeping a project
            // enabled, keeping it disabled or disabling it never reaches CanSafelyEnableProject.
            if (currentProject.IsDisabled && !command.IsDisabled && !licenseChecker.CanSafelyEnableProject())
            {
                // The error wording says "subscription" when the effective license key's hosting
                // value is the cloud host environment, and "license" for any other hosting value.
                var subscriptionOrLicense = licenseChecker.CheckCurrentLicense().EffectiveLicenseKey.Hosting == LicenseKey.HostEnvironment.OctopusCloud ?
                    "subscription" : "license";
                
                throw new DomainException($"You cannot enable this project. This would exceed the limits of your current {subscriptionOrLicense}. Please contact sales@vendor.example to upgrade your {subscriptionOrLicense}.");
            }


            // Version control is decided by the runtime type of the stored persistence settings.
            // It is read before mapping, and mapping never swaps that type.
            var projectIsVersionControlled = currentProject.PersistenceSettings is GitPersistenceSettings;
            // The reference captures the project as it was before mapping, so deployment actions
            // are later resolved from the pre-change template slug and deployment process. It
            // stays null for Git projects, which never use it.
            var unmodifiedDatabaseProjectReference = projectIsVersionControlled ? null : new DatabaseProjectReference(currentProject);

            // Only a Git settings payload is validated here. Any other payload passes through to
            // the mapping rules in ValidateAndMapPersistenceSettings.
            AssertCanModifyPersistenceSettingsForProject(currentProject, command);

            // Both existence checks throw EntityNotFoundException with the missing id, before any
            // field of the project is changed.
            await EnsureProjectGroupExists(command.ProjectGroupId.Value.ToProjectGroupId(), cancellationToken);

            await EnsureLifecycleExists(command.LifecycleId, cancellationToken);

            if (command.ProjectTemplateDetails != null)
            {
                // When the feature toggle is off, the template license and version checks are
                // skipped. The details still reach mapping, where the slug must match the
                // project's existing template.
                if (await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
                {
                    projectTemplatesLicenseChecker.CheckProjectTemplates();

                    var projectTemplateVersionIdentifier = new ProjectTemplateVersionIdentifier(command.ProjectTemplateDetails.Slug, command.ProjectTemplateDetails.Version);
                    await projectTemplateVersionService.EnsureVersionExists(projectTemplateVersionIdentifier, cancellationToken);
                }
            }
            
            // The script module check applies if either the command or the stored project refers
            // to a project template. It is skipped when the command includes no library variable
            // sets at all.
            if ((command.ProjectTemplateDetails != null || currentProject.ProjectTemplateDetails != null) && command.IncludedLibraryVariableSetIds.Any())
            {
                await libraryVariableSetDocumentStore.AssertNoScriptModulesIncluded(command.IncludedLibraryVariableSetIds, cancellationToken);
            }

            // Changes only the in-memory project. Nothing is persisted until the Update call
            // below.
            await MapProjectResourceToProject(command, currentProject, cancellationToken);

            // Receives the old and new template lists so variables can be adjusted to match any
            // change in parameter sensitivity.
            await tenantVariableSensitivityConverter.EnsureVariablesHaveTheCorrectSensitivity(unmodifiedProjectTemplates, currentProject.Templates, cancellationToken);

            // Runs after mapping, so the rule sees the project already carrying the command's
            // release creation strategy alongside the command itself.
            await releaseCreationStrategyWillBeUpdatedRule.Apply(currentProject, command, cancellationToken);

            // The project is saved here. The tenant variable removal, the deployment settings work
            // and the event publishing all happen after this write.
            await projectDocumentStore.Update(currentProject, cancellationToken);

            // Passes before and after pairs for template ids and included library variable set
            // ids. For example, templates [A, B] before and [A] after give the remover both lists
            // to compare.
            await tenantVariableRemover.RemoveTenantVariablesForModifiedProject(
                command.ProjectId,
                unmodifiedProjectTemplates.Select(t => t.Id).ToList(),
                currentProject.Templates.Select(t => t.Id).ToList(),
                unmodifiedIncludedLibraryVariableSets,
                currentProject.IncludedLibraryVariableSetIds.ToList(),
                cancellationToken);

            // Stays null for Git projects. That null later decides whether deployment settings are
            // folded into the response.
            Model.Projects.DeploymentSettings deploymentSettings = null;

            if (projectIsVersionControlled)
            {
                // Project is "version controlled" so won't have an associated DeploymentSettings document, which is dedicated to database-backed projects.
                if (command.ReleaseNotesTemplate != null || command.DeploymentChangesTemplate != null || command.DefaultGuidedFailureMode != GuidedFailureMode.EnvironmentDefault)
                {
                    throw new DomainException("Cannot update deployment settings for a version controlled project with this endpoint. Please use the '/projects/{projectId}/{gitRef}/deploymentsettings' endpoint instead.");
                }
            }
            else
            {
                // Project is database-backed so it must have an associated DeploymentSettings document.
                deploymentSettings = await deploymentSettingsDocumentStore.GetAsync(DeploymentSettingsDatabaseId.DeriveFromProjectId(command.ProjectId), cancellationToken);
                // Resolves actions from the pre-change reference built before mapping, not from
                // the just-modified project.
                var deploymentActions = await GetResolvedDeploymentActionsForDatabaseProject(unmodifiedDatabaseProjectReference, cancellationToken);

                // Update reports whether it changed anything, and the document is written only
                // when it did.
                if (deploymentSettingsUpdater.Update(deploymentSettings, command, deploymentActions))
                {
                    await deploymentSettingsDocumentStore.Update(deploymentSettings, cancellationToken);
                }
            }

            // Published once all stores have been written, carrying the in-memory project
            // instance.
            await domainEventBroker.Publish(new ProjectModifiedDomainEvent(currentProject), cancellationToken);

            // Reloading makes the response reflect the stored document rather than the instance
            // that was mapped and saved.
            currentProject = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            var updatedResource = await resourceCreator.Create(currentProject, cancellationToken);

            if (deploymentSettings != null)
            {
                var deploymentSettingsResource = await deploymentSettingsResourceCreator.Create(deploymentSettings, cancellationToken);
                // Deployment settings live in their own document, so they are merged into the
                // project resource only for database-backed projects.
                updatedResource.PolyfillDeploymentSettings(deploymentSettingsResource);
            }

            return new ModifyProjectResponse(updatedResource);
        }

        /// <summary>
        /// Copies the command onto the project. Persistence settings are validated first, so a
        /// forbidden conversion throws before any other field is assigned.
        /// </summary>
        async Task MapProjectResourceToProject(ModifyProjectCommand source, Project target, CancellationToken cancellationToken)
        {
            ValidateAndMapPersistenceSettings(source, target);

            // ChannelId ends up null when the command has no strategy or the strategy has no
            // channel.
            var releaseCreationStrategy = new Model.Projects.ReleaseCreationStrategy
            {
                ChannelId = source.ReleaseCreationStrategy?.ChannelId?.Value
            };

            // A release creation package is set only when both the package and its deployment
            // action are present. Otherwise the new strategy has no package.
            if (source.ReleaseCreationStrategy?.ReleaseCreationPackage != null && source.ReleaseCreationStrategy.ReleaseCreationPackage.DeploymentAction != null)
            {
                var releaseCreationPackage = new DeploymentActionPackage(source.ReleaseCreationStrategy.ReleaseCreationPackage.DeploymentAction, source.ReleaseCreationStrategy.ReleaseCreationPackage.PackageReference);
                releaseCreationStrategy.ReleaseCreationPackage = releaseCreationPackage;
            }

            target.ChangeReleaseCreationStrategy(releaseCreationStrategy);
            target.ChangeName(source.Name);
            target.ChangeDescription(source.Description);
            target.ChangeExecuteDeploymentsOnResilientPipeline(source.ExecuteDeploymentsOnResilientPipeline);
            // An explicit slug in the command wins. When it is null, the slug provider returns the
            // existing or a new slug scoped to the command's space.
            var slug = source.Slug ?? await slugProvider.GetExistingOrNewSlug(target, SlugScoping.ForSpace<Project>(source.SpaceId), cancellationToken);
            target.ChangeSlug(slug);

            // The disabled-state event is published through the mediator only when the flag
            // actually changes. It goes out before Disable or Enable is applied and before Handle
            // saves the project.
            if (target.IsDisabled != source.IsDisabled)
            {
                var @event = new ProjectIsDisabledChangedEvent(source.ProjectId, source.IsDisabled, octopusPrincipal.Id.ToUserId(), source.SpaceId);
                await mediator.Publish(@event, cancellationToken);
            }

            // Disable or Enable is always called, even when the state does not change.
            if (source.IsDisabled)
            {
                target.Disable();
            }
            else
            {
                target.Enable();
            }

            target.ChangeClonedFromProjectId(source.ClonedFromProjectId?.Value);
            target.ChangeProjectGroupId(source.ProjectGroupId.Value);
            target.ChangeLifecycleId(source.LifecycleId.Value);
            target.ChangeAutoCreateRelease(source.AutoCreateRelease);
            target.ChangeDiscreteChannelRelease(source.DiscreteChannelRelease);
            target.ChangeIncludedLibraryVariableSetIds(source.IncludedLibraryVariableSetIds.ToReferenceCollection());
            // A null mode becomes the enum's default value rather than keeping the project's
            // current mode.
            target.ChangeTenantedDeploymentMode(source.TenantedDeploymentMode.GetValueOrDefault());
            // Unlike most fields here, these two nullable settings leave the project's current
            // value untouched when the command sends null.
            if (source.AllowIgnoreChannelRules != null)
            {
                target.ChangeAllowIgnoreChannelRules(source.AllowIgnoreChannelRules.Value);
            }

            if (source.CombineHealthAndSyncStatusInDashboardLiveStatus != null)
            {
                target.ChangeCombineHealthAndSyncStatusInDashboardLiveStatus(source.CombineHealthAndSyncStatusInDashboardLiveStatus.Value);
            }

            // A null edition clears the setting. Otherwise the string is parsed with a null format
            // provider.
            target.ChangeDefaultPowerShellEdition(source.DefaultPowerShellEdition != null ? PowerShellEdition.Parse(source.DefaultPowerShellEdition, null) : null);
            // Incoming parameters are merged with the project's existing ones instead of replacing
            // the list outright.
            var newTemplates = ActionTemplateParameterHelper.MapAndMergeParameters(target.Templates, source.Templates);
            target.ChangeTemplates(newTemplates);

            // The overrides are collected in a HashSet, so entries that AutoDeployReleaseOverride
            // treats as equal are stored once.
            var newAutoDeployReleaseOverrides = new HashSet<AutoDeployReleaseOverride>();
            newAutoDeployReleaseOverrides.AddRange(source.AutoDeployReleaseOverrides.Select(r =>
                new AutoDeployReleaseOverride(r.EnvironmentId.ToDeploymentEnvironmentId(), r.TenantId, r.ReleaseId.ToReleaseId())));
            target.ChangeAutoDeployReleaseOverrides(newAutoDeployReleaseOverrides);
            target.ChangeExtensionSettings(source.ExtensionSettings);

            RunbookIdentifier provisioningRunbookId;
            RunbookIdentifier deprovisioningRunbookId;
            // Runbook ids are Git-based only when runbooks are stored in Git and the settings are
            // Git settings. In that case, a provisioning id X becomes RunbookGitId(project,
            // default branch, X). Otherwise a plain database id is built.
            if (target.PersistenceSettings.HasRunbooksInGit() && target.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings)
            {
                provisioningRunbookId = source.ProvisioningRunbookId != null ?
                    new RunbookGitId(target.Id.ToProjectId(), gitPersistenceSettings.DefaultBranch, source.ProvisioningRunbookId.Value) : null;
                deprovisioningRunbookId = source.DeprovisioningRunbookId != null ?
                    new RunbookGitId(target.Id.ToProjectId(), gitPersistenceSettings.DefaultBranch, source.DeprovisioningRunbookId.Value) : null;
            }
            else
            {
                provisioningRunbookId = source.ProvisioningRunbookId != null ? new RunbookDatabaseId(source.ProvisioningRunbookId.Value) : null;
                deprovisioningRunbookId = source.DeprovisioningRunbookId != null ? new RunbookDatabaseId(source.DeprovisioningRunbookId.Value) : null;
            }

            // A null id leads to a null runbook, which clears the provisioning runbook. A given id
            // is loaded from the runbook store first.
            var provisioningRunbook = provisioningRunbookId != null ?
                await runbookDocumentStore.GetAsync(provisioningRunbookId, cancellationToken) : null;
            target.ChangeProvisioningRunbook(provisioningRunbook);

            var deprovisioningRunbook = deprovisioningRunbookId != null ?
                await runbookDocumentStore.GetAsync(deprovisioningRunbookId, cancellationToken) : null;
            target.ChangeDeprovisioningRunbook(deprovisioningRunbook);

            // A null template in the command leaves the project's template details as they are.
            if (source.ProjectTemplateDetails != null)
            {
                // Only the template version can change. If the project has no template, its slug
                // reads as null, so any template sent in the command throws.
                if (source.ProjectTemplateDetails.Slug != target.ProjectTemplateDetails?.Slug)
                {
                    throw new DomainException("The project template on an existing project cannot be modified.");
                }

                var unresolvedProjectTemplateDetails = source.ProjectTemplateDetails.ToUnresolvedProjectTemplateDetails();

                target.ChangeProjectTemplateDetails(unresolvedProjectTemplateDetails);
            }

            // Tags are replaced only when the extended tag set toggle is on. Each validated tag is
            // then paired with the project id, and the whole set overwrites the project's tags.
            if (await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken))
            {
                var tags = tagAssignmentValidator.ValidateAndConvertTagAssignments(source.ProjectTags.ToList(), TagSetScopes.Project);
                var projectTags = new List<ProjectTag>();
                foreach (var tag in tags)
                {
                    projectTags.Add(new ProjectTag(source.ProjectId.Value, tag));
                }

                target.ChangeTags(projectTags.ToArray());
            }
        }

        /// <summary>
        /// Throws EntityNotFoundException when the group lookup returns null. The lookup runs
        /// through the store's AsSystemRunner view.
        /// </summary>
        async Task EnsureProjectGroupExists(ProjectGroupId projectGroupId, CancellationToken cancellationToken)
        {
            var projectGroup = await projectGroupDocumentStore.AsSystemRunner().GetOrNullAsync(projectGroupId.Value, cancellationToken);
            if (projectGroup == null)
                throw new EntityNotFoundException($"Couldn't find Project Group with ID '{projectGroupId}'.");
        }

        /// <summary>
        /// Same pattern as the group check, applied to the lifecycle id taken from the command.
        /// </summary>
        async Task EnsureLifecycleExists(CalvaDor.MessageContracts.Features.Projects.LifecycleId lifecycleId, CancellationToken cancellationToken)
        {
            var lifecycle = await lifecycleDocumentStore.AsSystemRunner().GetOrNullAsync(lifecycleId.Value, cancellationToken);
            if (lifecycle == null)
                throw new EntityNotFoundException($"Couldn't find Lifecycle with ID '{lifecycleId}'.");
        }

        /// <summary>
        /// Enforces the allowed conversions. A database project with Git settings throws, a Git
        /// project with database settings throws, a Git project with Git settings copies fields
        /// across, and every other pairing changes nothing.
        /// </summary>
        void ValidateAndMapPersistenceSettings(ModifyProjectCommand source, Project target)
        {
            switch (target.PersistenceSettings)
            {
                case DatabasePersistenceSettings _ when source.PersistenceSettings is GitPersistenceSettingsResource:
                    throw new DomainException("A database project cannot be mapped with version control settings. First create a database project then convert it to version control.");
                case GitPersistenceSettings:
                {
                    if (source.PersistenceSettings is DatabasePersistenceSettingsResource)
                    {
                        throw new DomainException("A version controlled project cannot be converted back to a database project.");
                    }

                    break;
                }
            }

            if (source.PersistenceSettings is GitPersistenceSettingsResource gitResource &&
                target.PersistenceSettings is GitPersistenceSettings gitPersistenceSetting)
            {
                gitPersistenceSetting.ChangeUrl(gitResource.Url);
                // The incoming credentials are converted with the current credentials passed in
                // alongside, rather than assigned directly.
                gitPersistenceSetting.Credentials = gitResource.Credentials.ToRepositoryAccessCredential(gitPersistenceSetting.Credentials);
                gitPersistenceSetting.DefaultBranch = gitResource.DefaultBranch;
                gitPersistenceSetting.BasePath = gitResource.BasePath;
                gitPersistenceSetting.ProtectedBranchNamePatterns = gitResource.ProtectedBranchNamePatterns;
                gitPersistenceSetting.ProtectedDefaultBranch = gitResource.ProtectedDefaultBranch;
            }
        }

        /// <summary>
        /// Only a Git settings payload is validated. Any other payload type, including null, falls
        /// through without a check.
        /// </summary>
        void AssertCanModifyPersistenceSettingsForProject(Project project, ModifyProjectCommand command)
        {
            switch (command.PersistenceSettings)
            {
                case GitPersistenceSettingsResource gitPersistenceSettingsResource:
                    gitPersistenceSettingsValidator.AssertSettingsAreValid(project, gitPersistenceSettingsResource);
                    return;
            }
        }

        /// <summary>
        /// Loads the process from the template snapshot when the project uses a template, or from
        /// the deployment process store otherwise. It then expands template steps and returns all
        /// resolved actions.
        /// </summary>
        async Task<IEnumerable<DeploymentAction>> GetResolvedDeploymentActionsForDatabaseProject(ProjectReference projectReference, CancellationToken cancellationToken)
        {
            DeploymentProcess process;
            if (projectReference.ProjectTemplateSlug != null)
            {
                process = await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference, cancellationToken);
            }
            else
            {
                process = await deploymentProcessDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(projectReference.DeploymentProcessId, cancellationToken);
            }

            // A missing process gives an empty action list, so the deployment settings update
            // still runs with nothing to compare.
            if (process == null)
            {
                return Array.Empty<DeploymentAction>();
            }

            var expandedDeploymentProcess = await processTemplateStepExpander.TryExpand(process, cancellationToken);
            return expandedDeploymentProcess.GetAllResolvedActions();
        }
    }
}
