/*
 * Creates a project from a create-project command and, when the command names a source project,
 * clones that project's details, channels, deployment settings, deployment process, runbooks,
 * variables and triggers into it. Handle runs the license, access, persistence, project group and
 * lifecycle checks first. It then stores the new project, its deployment settings, an empty
 * deployment process and a variable set, each addressed through one DatabaseProjectReference. A
 * clone copies the source's channels and otherwise one default channel is created. CloneProject
 * threads id maps (source channel or runbook id to cloned id) from the copy steps into later steps
 * that rewrite references.
 */
using System.Data;
using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ActionTemplates;
using Octopus.Core.Features.LibraryVariableSets;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.Licensing.LicenseKeys;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Features.Tags;
using Octopus.Core.Mapping.Mappings.DeploymentSettingsMappings;
using Octopus.Core.Model;
using Octopus.Core.Model.Artifacts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.ProjectTags;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Data.Model;
using Octopus.Variables;
using static Octopus.Core.Model.AttachmentKeyGenerator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Extensions;
using JObject = Newtonsoft.Json.Linq.JObject;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Runbook = Octopus.Core.Model.Projects.Runbook;

namespace Octopus.Core.Features.Projects;
using DeploymentSettings = Octopus.Core.Model.Projects.DeploymentSettings;

public class CreateProjectCommandHandler : IHandleCommand<CreateProjectCommand, CreateProjectResponse>
{
    /// <summary>
    /// The project store both allocates ids and persists the new project, and later reads the
    /// source project and writes updates during a clone.
    /// </summary>
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly ICreateProjectResourceFromProject projectResourceCreator;
    readonly ISlugProvider<Project, string> slugProvider;
    readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
    readonly IReadOnlyDocumentStore<Model.Lifecycles.Lifecycle, string> lifecycleDocumentStore;
    readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;
    readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
    readonly IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
    readonly IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    readonly IDocumentStore<Channel, string> channelDocumentStore;
    readonly ICloner cloner;
    readonly IAttachmentStore attachmentStore;
    readonly IDocumentStore<Runbook, RunbookIdentifier> runbooksDocumentStore;
    readonly IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbooksProcessDocumentStore;
    readonly IDocumentStore<Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerDocumentStore;
    readonly ILicenseChecker licenseChecker;
    readonly ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator;
    readonly ISlugProvider<Runbook, RunbookIdentifier> runbookSlugProvider;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
    /// <summary>
    /// Project template details in the command are applied only when this toggle reports enabled;
    /// otherwise they are dropped without an error.
    /// </summary>
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    readonly ProjectTemplateVersionService projectTemplateVersionService;
    readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;
    readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;
    readonly ITagAssignmentValidator tagAssignmentValidator;

    public CreateProjectCommandHandler(
        IDocumentStore<Project, string> projectDocumentStore,
        ICreateProjectResourceFromProject projectResourceCreator,
        ISlugProvider<Project, string> slugProvider,
        IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
        IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
        IDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IDocumentStore<Channel, string> channelDocumentStore,
        ICloner cloner,
        IAttachmentStore attachmentStore,
        IDocumentStore<Runbook, RunbookIdentifier> runbooksDocumentStore,
        IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbooksProcessDocumentStore,
        IDocumentStore<Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerDocumentStore,
        ILicenseChecker licenseChecker,
        IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
        IReadOnlyDocumentStore<Model.Lifecycles.Lifecycle, string> lifecycleDocumentStore,
        IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore,
        ICreateDeploymentSettingsResourceFromDeploymentSettings deploymentSettingsResourceCreator,
        ISlugProvider<Runbook, RunbookIdentifier> runbookSlugProvider,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        ProjectTemplateVersionService projectTemplateVersionService,
        ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle,
        ITagAssignmentValidator tagAssignmentValidator,
        ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.projectDocumentStore = projectDocumentStore;
        this.projectResourceCreator = projectResourceCreator;
        this.slugProvider = slugProvider;
        this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
        this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
        this.variableSetDocumentStore = variableSetDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.cloner = cloner;
        this.attachmentStore = attachmentStore;
        this.runbooksDocumentStore = runbooksDocumentStore;
        this.runbooksProcessDocumentStore = runbooksProcessDocumentStore;
        this.projectTriggerDocumentStore = projectTriggerDocumentStore;
        this.licenseChecker = licenseChecker;
        this.projectGroupDocumentStore = projectGroupDocumentStore;
        this.lifecycleDocumentStore = lifecycleDocumentStore;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        this.deploymentSettingsResourceCreator = deploymentSettingsResourceCreator;
        this.runbookSlugProvider = runbookSlugProvider;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplateVersionService = projectTemplateVersionService;
        this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
        this.tagAssignmentValidator = tagAssignmentValidator;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    /// <summary>
    /// Runs every check before any write, so a rejected command leaves nothing behind. It then
    /// creates the project and its companion documents, optionally clones, and builds the response
    /// from the stored project plus its deployment settings.
    /// </summary>
    public async Task<CreateProjectResponse> Handle(CreateProjectCommand command, CancellationToken cancellationToken)
    {
        Project? projectToClone = null;

        using (ActivitySources.Default.StartActivity("CreateProjectCommandHandler.InitialChecks"))
        {
            // Asks whether exactly one more project fits within the current license limits.
            if (!licenseChecker.CanSafelyAddProjects(1))
            {
                // Only the wording changes with the hosting environment of the effective license
                // key: "subscription" for the hosted value checked here and "license" for anything
                // else.
                var licenseOrSubscription = licenseChecker.CheckCurrentLicense().EffectiveLicenseKey.Hosting == LicenseKey.HostEnvironment.OctopusCloud 
                    ? "subscription" 
                    : "license";
                throw new DomainException("You cannot create another project. " +
                                          $"This would exceed the limits of your current {licenseOrSubscription}. " +
                                          $"Please contact sales@vendor.example to upgrade your {licenseOrSubscription}.");
            }

            if (command.Clone?.Value is { } projectIdToClone)
            {
                // The source project is fetched as the system runner and then passed to the access
                // checker, so cloning requires update permission on the source project.
                projectToClone = await projectDocumentStore.AsSystemRunner().GetAsync(projectIdToClone, cancellationToken);
                projectDocumentStore.GetQueryExecutor().GetAccessChecker<Project>().AssertCanUpdate(projectToClone);
            }

            // Cloning a version-controlled project is rejected before anything is written;
            // CloneProject repeats the same test on its own input.
            if (projectToClone?.PersistenceSettings is GitPersistenceSettings)
            {
                throw new DomainException("A project with version control settings cannot be cloned.");
            }
            // A new project can only start with database persistence; version control settings in
            // the command are rejected here.
            if (command.PersistenceSettings is GitPersistenceSettingsResource)
            {
                throw new DomainException("A project cannot be created with version control settings. First create a database project then convert it to version control.");
            }

            await EnsureProjectGroupExists(command.ProjectGroupId.Value.ToProjectGroupId(), cancellationToken);
            await EnsureLifecycleExists(command.LifecycleId, cancellationToken);
            // Script modules are refused from the included library variable sets only when the
            // command carries project template details and at least one set is listed.
            var checkCL = command.ProjectTemplateDetails;
            if (checkCL != null && command.IncludedLibraryVariableSetIds.Any())
            {
                await libraryVariableSetDocumentStore.AssertNoScriptModulesIncluded(command.IncludedLibraryVariableSetIds, cancellationToken);
            }
        }

        var newProject = await CreateProject(command, cancellationToken);

        // The reference derives the ids of the deployment settings, deployment process and
        // variable set from the stored project, so the documents created next line up with it.
        var newProjectReference = new DatabaseProjectReference(newProject);

        var deploymentSettings = await CreateDeploymentSettings(newProjectReference, command, cancellationToken);

        await CreateDeploymentProcess(newProjectReference, cancellationToken);
        await CreateVariableSet(newProjectReference, cancellationToken);

        // A clone gets its channels from the source project, so the default channel is created
        // only for a project that is not a clone.
        if (projectToClone is not null)
        {
            await CloneProject(new DatabaseProjectReference(projectToClone), newProjectReference, cancellationToken);
        }
        else
        {
            await CreateDefaultChannel(newProject, cancellationToken);
        }

        using (ActivitySources.Default.StartActivity("CreateProjectCommandHandler.CreateResourceAndReturnResponse"))
        {
            var resource = await projectResourceCreator.Create(newProject, cancellationToken);
            var settings = await deploymentSettingsResourceCreator.Create(deploymentSettings, cancellationToken);
            // The project resource is completed with the separately created deployment settings
            // resource before it is returned.
            resource.PolyfillDeploymentSettings(settings);
            return new CreateProjectResponse(resource);
        }
    }

    /// <summary>
    /// Throws EntityNotFoundException when no project group has the given id; the lookup runs as
    /// the system runner.
    /// </summary>
    async Task EnsureProjectGroupExists(ProjectGroupId projectGroupId, CancellationToken cancellationToken)
    {
        var projectGroup = await projectGroupDocumentStore.AsSystemRunner().GetOrNullAsync(projectGroupId.Value, cancellationToken);
        if (projectGroup == null)
        {
            throw new EntityNotFoundException($"Couldn't find Project Group with ID '{projectGroupId}'.");
        }            
    }

    /// <summary>
    /// Same existence check as for the project group, applied to the lifecycle id from the command.
    /// </summary>
    async Task EnsureLifecycleExists(LifecycleId lifecycleId, CancellationToken cancellationToken)
    {
        var lifecycle = await lifecycleDocumentStore.AsSystemRunner().GetOrNullAsync(lifecycleId.Value, cancellationToken);
        if (lifecycle == null)
        {
            throw new EntityNotFoundException($"Couldn't find Lifecycle with ID '{lifecycleId}'.");
        }            
    }

    /// <summary>
    /// Builds the Project from the command, applies the optional settings, and adds it to the
    /// store; the returned instance is the one later steps read and modify.
    /// </summary>
    async Task<Project> CreateProject(CreateProjectCommand command, CancellationToken cancellationToken)
    {
        using var _ = ActivitySources.Default.StartActivity("CreateProjectCommandHandler.CreateProject");
        
        var projectId = await projectDocumentStore.AllocateId(cancellationToken);
        // An explicit slug is taken as given; an empty or null slug is derived from the name,
        // scoped to the command's space.
        var slug = (!string.IsNullOrEmpty(command.Slug))
            ? command.Slug
            : await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<Project>(command.SpaceId), cancellationToken);

        var project = new Project(
            command.SpaceId,
            projectId.ToProjectId(),
            command.Name,
            command.ProjectGroupId.Value,
            command.LifecycleId.Value,
            command.ExecuteDeploymentsOnResilientPipeline,
            command.Description,
            slug);
        // The project is constructed enabled and disabled afterwards only when the command asks
        // for it.
        if (command.IsDisabled)
            project.Disable();

        // Records the clone source id, or null when the command does not clone.
        project.ChangeClonedFromProjectId(command.Clone?.Value);
        project.ChangeAutoCreateRelease(command.AutoCreateRelease);
        project.ChangeDiscreteChannelRelease(command.DiscreteChannelRelease);
        project.ChangeIncludedLibraryVariableSetIds(command.IncludedLibraryVariableSetIds.ToReferenceCollection());
        // Missing values fall back to Untenanted and to not allowing channel rules to be ignored.
        project.ChangeTenantedDeploymentMode(command.TenantedDeploymentMode ?? TenantedDeploymentMode.Untenanted);
        project.ChangeAllowIgnoreChannelRules(command.AllowIgnoreChannelRules ?? false);

        var templatesParam = command.Templates.Select(ActionTemplateParameterHelper.ResourceToModel).ToList();
        project.ChangeTemplates(templatesParam);
            
        // Collecting into a HashSet drops overrides that compare equal under
        // AutoDeployReleaseOverride's equality.
        var autoDeployReleaseOverrides = new HashSet<AutoDeployReleaseOverride>();
        autoDeployReleaseOverrides.AddRange(command.AutoDeployReleaseOverrides.Select(r => new AutoDeployReleaseOverride(
            r.EnvironmentId.ToDeploymentEnvironmentId(),
            r.TenantId,
            r.ReleaseId.ToReleaseId()
        )));
        project.ChangeAutoDeployReleaseOverrides(autoDeployReleaseOverrides);

        project.ChangeExtensionSettings(command.ExtensionSettings);

        // The dashboard live status flag is changed only when the command supplies it; null keeps
        // the constructor's value.
        if (command.CombineHealthAndSyncStatusInDashboardLiveStatus != null)
        {
            project.ChangeCombineHealthAndSyncStatusInDashboardLiveStatus(command.CombineHealthAndSyncStatusInDashboardLiveStatus.Value);
        }
        
        // Project Templates
        if (command.ProjectTemplateDetails != null)
        { 
            if (await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                // With the toggle on, the license must permit project templates and the named
                // template version must exist, or the command fails here.
                projectTemplatesLicenseChecker.CheckProjectTemplates();
                
                var projectTemplateVersionIdentifier = new ProjectTemplateVersionIdentifier(command.ProjectTemplateDetails.Slug, command.ProjectTemplateDetails.Version);
                
                await projectTemplateVersionService.EnsureVersionExists(projectTemplateVersionIdentifier, cancellationToken);
                
                // Only the slug and an upgrade constraint built from the version mask are stored,
                // leaving the project template details unresolved.
                var upgradeConstraint = UpgradeConstraint.Create(command.ProjectTemplateDetails.VersionMask);
                var unresolvedProjectTemplateDetails = new UnresolvedProjectTemplateDetails(command.ProjectTemplateDetails.Slug, upgradeConstraint);
                
                project.ChangeProjectTemplateDetails(unresolvedProjectTemplateDetails);
            }
        }

        // Tags are applied only when the extended tag sets toggle is on and the command lists at
        // least one tag.
        if (await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken) && command.ProjectTags.Length > 0)
        { 
            // Validate and convert ProjectTags
            var tagCanonicalIdsOrNames = command.ProjectTags.ToList();
            // Entries may be canonical ids or names; the validator checks them against
            // project-scoped tag sets and returns tag ids.
            var tagIds = tagAssignmentValidator
                .ValidateAndConvertTagAssignments(tagCanonicalIdsOrNames, TagSetScopes.Project);
            
            var projectTags = new List<ProjectTag>();
            foreach (var projectTagValue in tagIds)
            {
                // Each tag is bound to the newly allocated project id.
                projectTags.Add(new ProjectTag(projectId, projectTagValue));
            }

            project.ChangeTags(projectTags.ToArray());
        }
            
        await projectDocumentStore.Add(project, cancellationToken);
        return project;
    }

    /// <summary>
    /// Creates the deployment settings document for the new project under the id taken from the
    /// project reference, applying command values over the constructor defaults, and returns it for
    /// the response.
    /// </summary>
    async Task<DeploymentSettings> CreateDeploymentSettings(ProjectReference projectReference, CreateProjectCommand command, CancellationToken cancellationToken)
    {
        using var _ = ActivitySources.Default.StartActivity("CreateProjectCommandHandler.CreateDeploymentSettings");
        
        var settings = new DeploymentSettings(command.SpaceId, projectReference.Id, projectReference.DeploymentSettingsId);

        // For these three properties a null command value keeps whatever the DeploymentSettings
        // constructor set.
        settings.ConnectivityPolicy = command.ProjectConnectivityPolicy ?? settings.ConnectivityPolicy;
        settings.DeploymentChangesTemplate = command.DeploymentChangesTemplate ?? settings.DeploymentChangesTemplate;
        settings.ReleaseNotesTemplate = command.ReleaseNotesTemplate ?? settings.ReleaseNotesTemplate;
        // These three are assigned as given, with no fallback to a default.
        settings.DefaultGuidedFailureMode = command.DefaultGuidedFailureMode;
        settings.DefaultToSkipIfAlreadyInstalled = command.DefaultToSkipIfAlreadyInstalled;
        settings.ForcePackageDownload = command.ForcePackageDownload;

        // A supplied versioning strategy replaces the default with a new one holding only its
        // template; a null template becomes an empty string.
        if (command.VersioningStrategy is { } strategy)
        {
            settings.VersioningStrategy = new VersioningStrategy
            {
                Template = strategy.Template ?? ""
            };
        }

        await deploymentSettingsDocumentStore.Add(settings, CommandOptions.AsSystemRunner(), cancellationToken);
        return settings;
    }

    /// <summary>
    /// Creates an empty deployment process owned by the project; a clone fills in its steps
    /// afterwards.
    /// </summary>
    async Task<DeploymentProcess> CreateDeploymentProcess(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        using var _ = ActivitySources.Default.StartActivity("CreateProjectCommandHandler.CreateDeploymentProcess");
        
        var process = new DeploymentProcess(projectReference.DeploymentProcessId, projectReference.SpaceId)
        {
            OwnerId = projectReference.Id.Value
        };
        await deploymentProcessDocumentStore.AsSystemRunner().Add(process, cancellationToken);
        return process;
    }

    async Task CreateVariableSet(ProjectReference projectReference, CancellationToken cancellationToken)
    {
        using var _ = ActivitySources.Default.StartActivity("CreateProjectCommandHandler.CreateVariableSet");
        
        // The variable set is created for database persistence, scoped to the project's space and
        // id.
        var variableSet = ProjectVariables.CreateForDatabase(projectReference.SpaceId, projectReference.Id);
        await variableSetDocumentStore.AsSystemRunner().Add(variableSet, cancellationToken);
    }

    async Task CreateDefaultChannel(Project project, CancellationToken cancellationToken)
    {
        using var _ = ActivitySources.Default.StartActivity("CreateProjectCommandHandler.CreateDefaultChannel");
        
        // A fresh channel id is allocated and the channel built by Channel.DefaultChannel for this
        // project.
        var channelId = await channelDocumentStore.AllocateId(cancellationToken);
        var channel = Channel.DefaultChannel(project.SpaceId, project.Id.ToProjectId(), channelId.ToChannelId());
        await channelDocumentStore.Add(channel, CommandOptions.AsUserWithAllPermissions(), cancellationToken);
    }

    /// <summary>
    /// Copies everything the clone carries from source to target in dependency order. Channels are
    /// copied before the deployment process, variables and triggers because those rewrite channel
    /// ids through clonedChannelIdMap; runbooks are copied before the provisioning runbooks,
    /// variables and triggers because those use runbookIdMap.
    /// </summary>
    async Task CloneProject(ProjectReference sourceProjectReference, ProjectReference targetProjectReference, CancellationToken cancellationToken)
    {
        using var _ = ActivitySources.Default.StartActivity("CreateProjectCommandHandler.CloneProject");

        if (sourceProjectReference.Project.PersistenceSettings is GitPersistenceSettings)
        {
            throw new DomainException("A project with version control settings cannot be cloned.");
        }

        var sourceProjectId = sourceProjectReference.Id;
        var targetProjectId = targetProjectReference.Id;

        // Overwrites the target project with the source's details, keeping the target's identity
        // fields, and saves it.
        await CloneProjectDetails(sourceProjectReference, targetProjectReference, cancellationToken);
        // This is done because at the moment the mapping of the channels into the cloned project are minimal.
        // We use this so that the clone traceability is correctly built.
        var clonedChannelIdMap = await CloneChannels(sourceProjectId, targetProjectId, cancellationToken);

        // Need to remap the channel on the auto-release template
        if (targetProjectReference.Project.ReleaseCreationStrategy?.ChannelId != null)
        {
            targetProjectReference.Project.ReleaseCreationStrategy.ChannelId = clonedChannelIdMap[targetProjectReference.Project.ReleaseCreationStrategy.ChannelId];
        }

        await CloneDeploymentSettings(sourceProjectReference, targetProjectReference, cancellationToken);
        await CloneDeploymentProcess(sourceProjectReference.DeploymentProcessId, targetProjectReference.DeploymentProcessId, clonedChannelIdMap, cancellationToken);

        var runbookIdMap = await CloneProjectRunbooks(sourceProjectId, targetProjectId, cancellationToken);
        await CloneEphemeralEnvironmentRunbooks(sourceProjectReference, targetProjectReference, runbookIdMap, cancellationToken);
        // Saves the channel remapping and the provisioning runbook changes, which were made after
        // CloneProjectDetails had already stored the project.
        await projectDocumentStore.AsUserWithAllPermissions().Update(targetProjectReference.Project, cancellationToken);

        // Process owner scopes can name either a runbook or the project itself, so the runbook map
        // is copied and the source project id is added to it, mapping to the target project id.
        var refIdMap = new Dictionary<string, string>(runbookIdMap)
        {
            [sourceProjectReference.Id.Value] = targetProjectReference.Id.Value
        };

        await CloneVariables(sourceProjectReference.VariableSetDatabaseId, targetProjectReference.VariableSetDatabaseId, refIdMap, clonedChannelIdMap, cancellationToken);
        await CloneProjectTriggers(sourceProjectId, targetProjectId, runbookIdMap, clonedChannelIdMap, cancellationToken);
    }

    /// <summary>
    /// Points the target's provisioning and deprovisioning runbooks at the clones of the source's
    /// ones; a runbook that is not set, or not in the map, leaves the target without it.
    /// </summary>
    async Task CloneEphemeralEnvironmentRunbooks(ProjectReference sourceProjectReference, ProjectReference targetProjectReference, 
        IDictionary<string, string> runbookIdMap, CancellationToken cancellationToken)
    { 
        var provisioningRunbook = await GetClonedRunbook(runbookIdMap, sourceProjectReference.Project.ProvisioningRunbookId, cancellationToken);
        var deprovisioningRunbook = await GetClonedRunbook(runbookIdMap, sourceProjectReference.Project.DeprovisioningRunbookId, cancellationToken);
        targetProjectReference.Project.ChangeProvisioningRunbook(provisioningRunbook);
        targetProjectReference.Project.ChangeDeprovisioningRunbook(deprovisioningRunbook);
    }
    
    /// <summary>
    /// Returns null when there is no source runbook id or it has no clone in the map; otherwise
    /// loads the cloned runbook by the mapped id.
    /// </summary>
    async Task<Runbook?> GetClonedRunbook(IDictionary<string, string> runbookIdMap, RunbookId? sourceRunbookId, CancellationToken cancellationToken)
    {
        if (sourceRunbookId is null)
        {
            return null;
        }
        
        if (!runbookIdMap.TryGetValue(sourceRunbookId.Value, out var clonedRunbookId))
        {
            return null;
        }
        
        return await runbooksDocumentStore.AsUserWithAllPermissions().GetAsync(new Octopus.Core.Model.Projects.RunbookDatabaseId(clonedRunbookId), cancellationToken);
    }

    /// <summary>
    /// Copies every serialized field of the source project onto the target through JSON, then
    /// restores the target's identity and reissues the parts that must not be shared.
    /// </summary>
    async Task CloneProjectDetails(ProjectReference sourceProjectReference, ProjectReference targetProjectReference, CancellationToken cancellationToken)
    {
        var cloneJObject = cloner.CloneToJObject(sourceProjectReference.Project);

        var cloneTarget = targetProjectReference.Project;
        // These seven values are written into the source's JSON before populating, so the target
        // keeps its own id, name, slug, description, lifecycle, project group and pipeline choice
        // while taking every other property from the source.
        cloneJObject["Id"] = cloneTarget.Id;
        cloneJObject["Name"] = cloneTarget.Name;
        cloneJObject["Slug"] = cloneTarget.Slug;
        cloneJObject["Description"] = cloneTarget.Description;
        cloneJObject["LifecycleId"] = cloneTarget.LifecycleId;
        cloneJObject["ProjectGroupId"] = cloneTarget.ProjectGroupId;
        cloneJObject["ExecuteDeploymentsOnResilientPipeline"] = cloneTarget.ExecuteDeploymentsOnResilientPipeline;

        // PopulateObject writes the JSON onto the existing target instance instead of creating a
        // new project.
        JsonConvert.PopulateObject(cloneJObject.ToString(), cloneTarget, cloner.Settings);

        cloneTarget.ChangeIncludedLibraryVariableSetIds(sourceProjectReference.Project.IncludedLibraryVariableSetIds.ToReferenceCollection());

        cloneTarget.ChangeClonedFromProjectId(sourceProjectReference.Id.Value);
        // At this point the target carries the source's logo key and MIME type, copied by
        // PopulateObject.
        CloneProjectLogo(cloneTarget);

        var templates = new List<ActionTemplateParameter>();
        foreach (var template in sourceProjectReference.Project.Templates)
        {
            // Each template parameter is duplicated under a new GUID, so no parameter id is shared
            // between source and clone.
            var newTemplate = template.Duplicate(Guid.NewGuid().ToString());
            templates.Add(newTemplate);
        }
        cloneTarget.ChangeTemplates(templates);

        await projectDocumentStore.AsUserWithAllPermissions().Update(cloneTarget, cancellationToken);
    }

    /// <summary>
    /// Gives the target its own copy of the logo. With no key, or when the attachment store returns
    /// nothing for the key, the logo is removed. Otherwise the stream is stored under a new key
    /// built from the target project with a timestamp, and the target is pointed at that key with
    /// the same MIME type.
    /// </summary>
    void CloneProjectLogo(Project targetProject)
    {
        if (targetProject.LogoAttachmentKey == null)
        {
            targetProject.RemoveLogo();
            return;
        }

        var logoStream = attachmentStore.Get(targetProject.LogoAttachmentKey.Value);
        if (logoStream == null)
        {
            targetProject.RemoveLogo();
            return;
        }

        var cloneLogoKey = new LogoAttachmentKey(For(targetProject, includeTimestamp: true));
        attachmentStore.Put(cloneLogoKey.Value, logoStream);
        targetProject.ChangeLogo(cloneLogoKey, targetProject.LogoAttachmentMimeType);
    }

    /// <summary>
    /// Duplicates every channel of the source project under a newly allocated id, moves it to the
    /// target project, stores it, and returns a map from source channel id to cloned channel id,
    /// for example {A: B} when channel A is copied as B.
    /// </summary>
    async Task<Dictionary<string, string>> CloneChannels(ProjectId sourceProjectId, ProjectId targetProjectId, CancellationToken cancellationToken)
    {
        var channels = await channelDocumentStore.GetForProjectAsync(sourceProjectId, QueryOptions.AsUserWithAllPermissions(), cancellationToken);
        var channelIdMap = new Dictionary<string, string>();

        foreach (var sourceChannel in channels)
        {
            var clonedChannelId = await channelDocumentStore.AllocateId(cancellationToken);
            var clonedChannel = sourceChannel.Duplicate(clonedChannelId.ToChannelId());

            clonedChannel.ProjectId = targetProjectId;
            await channelDocumentStore.Add(clonedChannel, CommandOptions.AsUserWithAllPermissions(), cancellationToken);

            channelIdMap[sourceChannel.Id] = clonedChannel.Id;
        }

        return channelIdMap;
    }

    /// <summary>
    /// Copies seven deployment settings fields from the source onto the target's existing settings;
    /// every other field keeps what CreateDeploymentSettings wrote from the command. A missing
    /// source document throws InvalidOperationException.
    /// </summary>
    async Task CloneDeploymentSettings(ProjectReference sourceProjectReference, ProjectReference targetProjectReference, CancellationToken cancellationToken)
    {
        var sourceDeploymentSettings = await deploymentSettingsDocumentStore.Get(sourceProjectReference.DeploymentSettingsId, QueryOptions.AsUserWithAllPermissions(), cancellationToken);
        if (sourceDeploymentSettings == null)
        {
            throw new InvalidOperationException($"The deployment settings for project '{sourceProjectReference.Id}' was not found. Could not clone deployment settings for project.");
        }

        // Serializing and deserializing gives fresh objects, so the target's versioning strategy
        // is a separate instance from the source's.
        var deploymentSettingsJson = cloner.CloneToJObject(sourceDeploymentSettings);
        var jsonClone = JsonConvert.DeserializeObject<DeploymentSettings>(deploymentSettingsJson.ToString(), cloner.Settings)!;

        var targetDeploymentSettings = await deploymentSettingsDocumentStore.Get(targetProjectReference.DeploymentSettingsId, QueryOptions.AsUserWithAllPermissions(), cancellationToken);
        targetDeploymentSettings!.VersioningStrategy = jsonClone.VersioningStrategy;
        targetDeploymentSettings.ReleaseNotesTemplate = jsonClone.ReleaseNotesTemplate;
        targetDeploymentSettings.DefaultToSkipIfAlreadyInstalled = jsonClone.DefaultToSkipIfAlreadyInstalled;
        targetDeploymentSettings.ConnectivityPolicy = jsonClone.ConnectivityPolicy;
        targetDeploymentSettings.DeploymentChangesTemplate = jsonClone.DeploymentChangesTemplate;
        targetDeploymentSettings.DefaultGuidedFailureMode = jsonClone.DefaultGuidedFailureMode;
        targetDeploymentSettings.ForcePackageDownload = jsonClone.ForcePackageDownload;

        await deploymentSettingsDocumentStore.Update(targetDeploymentSettings, CommandOptions.AsUserWithAllPermissions(), cancellationToken);
    }

    /// <summary>
    /// Appends duplicates of the source's steps to the target process and points action channels at
    /// the cloned channels.
    /// </summary>
    async Task CloneDeploymentProcess(DeploymentProcessIdentifier sourceDeploymentProcessId, DeploymentProcessIdentifier targetDeploymentProcessId, Dictionary<string, string> channelIdMap, CancellationToken cancellationToken)
    {
        var sourceProcess = await deploymentProcessDocumentStore.AsUserWithAllPermissions().GetAsync(sourceDeploymentProcessId, cancellationToken);
        // Without the process templates license, a source process that uses any process template
        // cannot be cloned.
        if (!processTemplatesLicenseChecker.CanUseProcessTemplates()
            && sourceProcess.ProcessTemplateUsages.Any())
        {
            throw new DomainException("You can't clone a project that has process templates in the deployment process. Process Templates are only available on the Enterprise tier — contact sales@vendor.example to learn more.");
        }
            
        var targetProcess = await deploymentProcessDocumentStore.AsUserWithAllPermissions().GetAsync(targetDeploymentProcessId, cancellationToken);
        targetProcess.AddSteps(sourceProcess.GetV1Steps().Select(s => s.Duplicate(true)));

        foreach (var action in targetProcess.AllActions)
        {
            var channelList = new List<ChannelIdOrName>();
            foreach (var channel in action.Channels.WhereNotNull())
            {
                // Channels found in the map are replaced by their cloned ids; any other value is
                // kept unchanged. With map {A: B}, an action scoped to [A, C] ends up with [B, C].
                var channelIdOrName = channelIdMap.TryGetValue(channel.Value, out var targetChannelId)
                    ? targetChannelId.ToChannelIdOrName()
                    : channel;

                channelList.Add(channelIdOrName);
            }

            action.Channels.ReplaceAll(channelList);
        }

        await deploymentProcessDocumentStore.AsUserWithAllPermissions().Update(targetProcess, cancellationToken);
    }

    /// <summary>
    /// For each runbook of the source project this allocates an id, derives a slug unique within
    /// the target project, duplicates the runbook and its process, links them, and records the
    /// mapping. The legacy string ids are the map keys and values used by later steps.
    /// </summary>
    async Task<IDictionary<string, string>> CloneProjectRunbooks(ProjectId sourceProjectId, ProjectId targetProjectId, CancellationToken cancellationToken)
    {
        var runbooks = await runbooksDocumentStore.AsUserWithAllPermissions().Query().Where(r => r.ProjectId == sourceProjectId).ToListAsync(cancellationToken);
        var runbookIdMap = new Dictionary<string, string>();
        foreach (var runbook in runbooks)
        {
            var clonedRunbookId = await runbooksDocumentStore.AllocateId(cancellationToken);
            var clonedSlug = await runbookSlugProvider.DeriveSlugFromName(runbook.Name, SlugScoping.ForProject<Runbook>(runbook.SpaceId, targetProjectId), cancellationToken);
            var clonedRunbook = runbook.Duplicate(clonedRunbookId, clonedSlug, targetProjectId);
            // The cloned runbook is stored before its process so the process duplicate can be made
            // from it; the process id is set on the runbook and the runbook updated afterwards.
            await runbooksDocumentStore.AsUserWithAllPermissions().Add(clonedRunbook, cancellationToken);

            var runbookProcess = await runbooksProcessDocumentStore.AsUserWithAllPermissions().GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);
            // Same process template license rule as for the deployment process, checked per
            // runbook and naming the runbook in the message.
            if (!processTemplatesLicenseChecker.CanUseProcessTemplates()
                && runbookProcess.ProcessTemplateUsages.Any())
            {
                throw new DomainException($"The runbook '{runbook.Name}' in this project contains process templates, which can’t be cloned. Process Templates are only available on the Enterprise tier — contact sales@vendor.example to learn more.");
            }
                
            var clonedRunbookProcess = runbookProcess.Duplicate(clonedRunbook);

            await runbooksProcessDocumentStore.AsUserWithAllPermissions().Add(clonedRunbookProcess, cancellationToken);
            clonedRunbook.ChangeRunbookProcessId(clonedRunbookProcess.Id.ToLegacyStringId());
            await runbooksDocumentStore.AsUserWithAllPermissions().Update(clonedRunbook, cancellationToken);

            runbookIdMap.Add(runbook.Id.ToLegacyStringId(), clonedRunbook.Id.ToLegacyStringId());
        }

        return runbookIdMap;
    }

    /// <summary>
    /// Replaces the target's variables with the source's, then rewrites the process owner and
    /// channel scopes through the given maps and saves the set.
    /// </summary>
    async Task CloneVariables(
        VariableSetDatabaseId sourceVariableSetId,
        VariableSetDatabaseId targetVariableSetId,
        Dictionary<string, string> processOwnerIdMap,
        Dictionary<string, string> channelIdMap,
        CancellationToken cancellationToken)
    {
        var sourceVariableSet = await variableSetDocumentStore.AsUserWithAllPermissions().GetAsync(sourceVariableSetId, cancellationToken);
        var targetVariableSet = await variableSetDocumentStore.AsUserWithAllPermissions().GetAsync(targetVariableSetId, cancellationToken);
        targetVariableSet.ReplaceAllVariables(sourceVariableSet.Variables);
        ReplaceIdReferences(targetVariableSet, ScopeField.ProcessOwner, processOwnerIdMap);
        ReplaceIdReferences(targetVariableSet, ScopeField.Channel, channelIdMap);
        await variableSetDocumentStore.AsUserWithAllPermissions().Update(targetVariableSet, cancellationToken);
    }

    /// <summary>
    /// Duplicates each trigger of the source project under a new id onto the target project,
    /// remapping runbook and channel ids that have clones; ids absent from the maps are kept as
    /// they are.
    /// </summary>
    async Task CloneProjectTriggers(ProjectId sourceProjectId, ProjectId targetProjectId, IDictionary<string, string> runbookIdMap, IDictionary<string, string> channelIdMap, CancellationToken cancellationToken)
    {
        var projectTriggers = await projectTriggerDocumentStore.AsUserWithAllPermissions().Query().Where(t => t.ProjectId == sourceProjectId).ToListAsync(cancellationToken);
        foreach (var projectTrigger in projectTriggers)
        {
            var clonedProjectTriggerId = await projectTriggerDocumentStore.AllocateId(cancellationToken);
            var clonedProjectTrigger = projectTrigger.Duplicate(clonedProjectTriggerId.ToProjectTriggerId(), targetProjectId);

            // A run-runbook action is remapped only when its runbook id is non-empty and present
            // in the map.
            if (clonedProjectTrigger.Action is RunRunbookAction runRunbookAction && !string.IsNullOrEmpty(runRunbookAction.RunbookId) && runbookIdMap.ContainsKey(runRunbookAction.RunbookId))
                runRunbookAction.ChangeRunbookId(runbookIdMap[runRunbookAction.RunbookId]);

            // For a scoped deployment action with a channel, the channel is swapped when the map
            // has it.
            if (clonedProjectTrigger.Action is ScopedDeploymentAction { ChannelId: not null } deployReleaseAction && channelIdMap.ContainsKey(deployReleaseAction.ChannelId.Value))
                deployReleaseAction.ChannelId = channelIdMap[deployReleaseAction.ChannelId.Value].ToChannelIdOrName();

            if (clonedProjectTrigger.Action is CreateReleaseAction createReleaseAction && channelIdMap.ContainsKey(createReleaseAction.ChannelId.Value))
                createReleaseAction.ChannelId = channelIdMap[createReleaseAction.ChannelId.Value].ToChannelId();

            await projectTriggerDocumentStore.AsUserWithAllPermissions().Add(clonedProjectTrigger, cancellationToken);
        }
    }

    /// <summary>
    /// For each variable scoped on the given field, builds a copy whose scope values are mapped
    /// through idMap and swaps it into the set. Every scoped value must be a key in idMap or the
    /// indexer throws KeyNotFoundException. For example, a scope [X, Y] with map {X: X2, Y: Y2}
    /// becomes [X2, Y2].
    /// </summary>
    internal static void ReplaceIdReferences(VariableSet variableSet, ScopeField scopeField, Dictionary<string, string> idMap)
    {
        foreach (var variable in variableSet.Variables.Where(s => s.Scope.ContainsKey(scopeField)))
        {
            var newIds = variable.Scope[scopeField].Select(oldId => idMap[oldId]).ToArray();
            var replacement = variable.DuplicateWithId(v => v.Scope[scopeField] = new ScopeValue(newIds));
            variableSet.ReplaceVariable(variable, replacement);
        }
    }
}
