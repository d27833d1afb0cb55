/*
 * Builds and stores a new release for a project. It loads the project, its current deployment
 * process and its channels, and checks the release's git reference against channel rules. It then
 * fills in whatever the caller left unset: it expands process templates, snapshots the process and
 * variable sets, and resolves the project template version. It also picks package and
 * child-release versions and applies the versioning strategy before attaching build information
 * and release notes. The order matters because later steps read what earlier ones wrote into the
 * release: the versioning strategy reads SelectedPackages, and build information and release notes
 * see the final version. The release is inserted only after every step has succeeded, and a
 * ReleaseCreated event is then published with its id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Packages;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Releases.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.BuildInformation;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Versioning;
using Octopus.Versioning.Octopus;
using Serilog;

namespace Octopus.Core.Features.Packages.ReleaseCreation
{
    /// <summary>
    /// All fields are readonly and set in the constructor; per-release data moves through method
    /// parameters and the Release object, which each step mutates in place.
    /// </summary>
    public class ReleaseCreationFactory : IReleaseCreationFactory
    {
        /// <summary>
        /// Used only by GetVersionFromTemplate to detect whether an evaluated version template is a
        /// mask and to apply it to the newest matching release version.
        /// </summary>
        readonly OctopusVersionMaskParser octopusVersionMaskParser = new OctopusVersionMaskParser();
        readonly OctopusVersionParser octopusVersionParser = new OctopusVersionParser();
        readonly ILogger logger;
        readonly IReleaseBuildInformationCalculator releaseBuildInformationCalculator;
        readonly IPackageFeedFactory packageFeedFactory;
        readonly IReleaseNotesEvaluator releaseNotesEvaluator;
        /// <summary>
        /// Holds current deployment processes; reads go through the caller's query context so they
        /// use the same executor that later inserts the release.
        /// </summary>
        readonly IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly GitReferenceMustPassChannelRules gitReferenceMustPassChannelRules;
        readonly SelectedGitResourcesMustPassChannelRules selectedGitResourcesMustPassChannelRules;
        readonly ISelectedPackagesPassChannelRules selectedPackagesPassChannelRules;
        /// <summary>
        /// Created in the constructor rather than injected; it is shared by the package reference
        /// resolver and the variable loading in FillAndCreateSnapshotInternal.
        /// </summary>
        readonly IReleaseAndRunbookSnapshotCreationVariableLoader releaseAndRunbookSnapshotCreationVariableLoader;
        readonly TagTesterFactory tagTesterFactory;
        readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
        readonly GitResourceReferencesMustBeSpecifiedRule gitResourceReferencesMustBeSpecifiedRule;
        readonly SnapshotSnapshotter.Factory snapshotSnapshotterFactory;
        readonly IProcessTemplateStepExpander processTemplateStepExpander;
        readonly ProcessTemplateStepValidator processTemplateStepValidator;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
        readonly ProjectTemplateParameterValidator projectTemplateParameterValidator;
        /// <summary>
        /// Filled from the channelDocumentStore constructor argument; used both to list a project's
        /// channels and to load a single channel's version rules.
        /// </summary>
        readonly IReadOnlyDocumentStore<Channel, string> channelRepository;
        readonly IMediator mediator;

        /// <summary>
        /// specialVariableCollector, projectVariablesDocumentStore and projectGroupDocumentStore
        /// are not stored; they are only passed on to the variable loader built at the end of the
        /// constructor.
        /// </summary>
        public ReleaseCreationFactory(ILogger logger,
                                      IReleaseBuildInformationCalculator releaseBuildInformationCalculator,
                                      IMediator mediator,
                                      IPackageFeedFactory packageFeedFactory,
                                      IReleaseNotesEvaluator releaseNotesEvaluator,
                                      SpecialVariableCollector specialVariableCollector,
                                      TagTesterFactory tagTesterFactory,
                                      IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
                                      IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
                                      IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
                                      IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
                                      IDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
                                      GitResourceReferencesMustBeSpecifiedRule gitResourceReferencesMustBeSpecifiedRule,
                                      IReadOnlyDocumentStore<Project, string> projectDocumentStore,
                                      GitReferenceMustPassChannelRules gitReferenceMustPassChannelRules,
                                      SelectedGitResourcesMustPassChannelRules selectedGitResourcesMustPassChannelRules,
                                      ISelectedPackagesPassChannelRules selectedPackagesPassChannelRules,
                                      SnapshotSnapshotter.Factory snapshotSnapshotterFactory,
                                      IProcessTemplateStepExpander processTemplateStepExpander,
                                      ProcessTemplateStepValidator processTemplateStepValidator,
                                      IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
                                      ProjectTemplateParameterValidator projectTemplateParameterValidator)
        {
            this.logger = logger;
            this.releaseBuildInformationCalculator = releaseBuildInformationCalculator;
            this.packageFeedFactory = packageFeedFactory;
            this.releaseNotesEvaluator = releaseNotesEvaluator;
            this.tagTesterFactory = tagTesterFactory;
            this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.gitResourceReferencesMustBeSpecifiedRule = gitResourceReferencesMustBeSpecifiedRule;
            this.projectDocumentStore = projectDocumentStore;
            this.gitReferenceMustPassChannelRules = gitReferenceMustPassChannelRules;
            this.selectedGitResourcesMustPassChannelRules = selectedGitResourcesMustPassChannelRules;
            this.selectedPackagesPassChannelRules = selectedPackagesPassChannelRules;
            this.snapshotSnapshotterFactory = snapshotSnapshotterFactory;
            this.processTemplateStepExpander = processTemplateStepExpander;
            this.processTemplateStepValidator = processTemplateStepValidator;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
            this.projectTemplateParameterValidator = projectTemplateParameterValidator;
            this.channelRepository = channelDocumentStore;
            this.mediator = mediator;

            // projectTemplateSnapshotLoader is handed to the loader as well as kept in a field, so
            // both use the same instance.
            this.releaseAndRunbookSnapshotCreationVariableLoader = new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector, tagTesterFactory, projectVariablesDocumentStore, projectGroupDocumentStore, projectTemplateSnapshotLoader);
        }

        /// <summary>
        /// Loads what release creation needs, runs the git reference channel check, then delegates
        /// to FillAndCreateSnapshotInternal. The project comes from release.ProjectId, while the
        /// process and channels come from projectReference, so the caller must pass a reference to
        /// the release's own project.
        /// </summary>
        public async Task FillAndCreateRelease(IOctopusQueryExecutor queryExecutor, ProjectReference projectReference, Release release, CancellationToken cancellationToken, IOctopusPrincipalInternal? octopusPrincipal = null)
        {
            var project = await projectDocumentStore.GetAsync(release.ProjectId.Value, cancellationToken);

            // The process is loaded by the id held on projectReference, so the release is built
            // from the project's current process, not from an older snapshot.
            var process = await currentDeploymentProcessDocumentStore
                                .WithQueryContext(queryExecutor.QueryContext)
                                .GetAsync(projectReference.DeploymentProcessId, cancellationToken);

            var projectChannels = await channelRepository.GetForProjectAsync(projectReference.Id, cancellationToken);
            
            // The release's channel must be one of the project's channels; if it is not, First
            // throws before any check or snapshot runs.
            var releaseChannel = projectChannels.Where(c => c.Id.Equals(release.ChannelId.Value)).First();
                
            // Runs before any snapshotting or insert, so a failing git reference stops creation
            // without writing the release.
            await gitReferenceMustPassChannelRules.Check(project, release, releaseChannel, cancellationToken);

            await FillAndCreateSnapshotInternal(queryExecutor, projectReference, process, release, octopusPrincipal, releaseChannel, projectChannels, cancellationToken);
        }

        /// <summary>
        /// Does the actual work in a fixed order: expand templates, snapshot, resolve the project
        /// template, load variables, choose packages, check git resources, choose child releases,
        /// set the version, add build info and notes, insert and publish. Any thrown exception
        /// stops the sequence before InsertAsync.
        /// </summary>
        async Task FillAndCreateSnapshotInternal(IOctopusQueryExecutor queryExecutor,
                                                 ProjectReference projectReference,
                                                 DeploymentProcess process,
                                                 Release release,
                                                 IOctopusPrincipalInternal? octopusPrincipal,
                                                 Channel releaseChannel,
                                                 IReadOnlyCollection<Channel> projectChannels,
                                                 CancellationToken cancellationToken)
        {
            var project = projectReference.Project;
            // Stays the raw process when no process templates are used; every later step reads
            // expandedProcess, so template steps appear to them as ordinary actions.
            DeploymentProcess expandedProcess = process;

            // Validation and expansion run only when the process uses at least one process
            // template.
            if (process.ProcessTemplateUsages.Any())
            {
                var validationResult = await processTemplateStepValidator.Validate(process, cancellationToken);

                // Validation failures surface as a DomainValidationException carrying the whole
                // result, rather than as the first error only.
                if (!validationResult.IsValid)
                    throw new DomainValidationException(validationResult);

                try
                {
                    expandedProcess = await processTemplateStepExpander.Expand(process, cancellationToken);
                }
                catch (ProcessTemplateUnsharedException e)
                {
                    // Rewraps the unshared-template error as a DomainException with guidance
                    // appended, keeping the original as the inner exception.
                    throw new DomainException(
                        e.Message + " Existing releases can still be deployed, but future releases can’t be deployed unless the template is removed from the process.",
                        e);
                }
            }

            // Captured once from the expanded process and used later only for the build
            // information calculation.
            var packageActions = expandedProcess.GetEnabledPackageActions();

            // The snapshotter is bound to this call's query executor, so its snapshot writes share
            // the executor that inserts the release.
            var snapshotter = snapshotSnapshotterFactory(queryExecutor);
            // Built before variables are loaded; it resolves each action's package id and feed id
            // when packages are chosen.
            var packageReferenceResolver = new ReleasePackageReferenceResolver(releaseAndRunbookSnapshotCreationVariableLoader, octopusPrincipal, projectReference, releaseChannel, expandedProcess, tagTesterFactory, queryExecutor, release);
            


            // The process snapshot is taken first; the process template variable set ids are then
            // stored on the release before the project variable sets are snapshotted.
            await snapshotter.SnapshotDeploymentProcess(release, projectReference, cancellationToken);
            release.ProcessTemplateVariableSetSnapshotIds = await snapshotter.SnapshotProcessTemplateVariableSetsForDeploymentProcess(projectReference, cancellationToken);
            await snapshotter.SnapshotVariableSets(projectReference, release, cancellationToken);

            // Project template resolution
            // When we save a release, we resolve the version of the project template (with variables) that should be used, by evaluating
            // any constraints provided at the project, and saving that against the release
            if (project.ProjectTemplateDetails != null)
            {
                // The version chosen here is the one the project's upgrade constraint allows; its
                // parameters are validated before its id is written to the release.
                var resolvedProjectTemplateVersion = await projectTemplateSnapshotLoader
                    .LoadProjectTemplateVersionResolvedByUpgradeConstraint(projectReference, cancellationToken);
                await projectTemplateParameterValidator.Validate(projectReference, resolvedProjectTemplateVersion, cancellationToken);
                // The null-forgiving operator is backed by the ProjectTemplateDetails check above,
                // since projectReference.Project and project are the same object.
                var projectTemplateVersionIdentifier = new ProjectTemplateVersionIdentifier(projectReference.Project.ProjectTemplateDetails!.Slug,
                                                                                            resolvedProjectTemplateVersion.Version);
                release.ChangeProjectTemplateVersionId(projectTemplateVersionIdentifier);
            }

            // Variables are loaded once and reused for git resource selection, the version
            // template, build information and release notes.
            var variables = await releaseAndRunbookSnapshotCreationVariableLoader.LoadForProject(projectReference, releaseChannel, expandedProcess, octopusPrincipal, queryExecutor, release, cancellationToken);
            

            // Must run before SetVersionFromVersioningStrategy, which reads SelectedPackages when
            // the version comes from a donor package.
            await AddLatestOrFixedPackageWhereNoneExplicitlyProvided(queryExecutor, releaseChannel, release, expandedProcess, packageReferenceResolver, cancellationToken);
            // Auto-selected git resources are computed from the expanded process and variables.
            // Each action gets its own scope scenario, keyed by its action id and the project id,
            // for evaluating its git references.
            await gitResourceReferencesMustBeSpecifiedRule.CheckAndApplyToSnapshot(projectReference.Project,
                                                                                   expandedProcess,
                                                                                   release,
                                                                                   releaseChannel,
                                                                                   GetDeploymentProcessAutoSelectedGitResources.GetAll(project,
                                                                                                                                       releaseChannel,
                                                                                                                                       expandedProcess,
                                                                                                                                       variables, 
                                                                                                                                       tagTesterFactory),
                                                                                    variables,
                                                                                    action => new ScopeScenario(
                                                                                              new ScopeSpecificationBuilder
                                                                                                  {
                                                                                                      { ScopeField.DeploymentAction, action.Id },
                                                                                                      { ScopeField.Project, project.Id }
                                                                                                  }
                                                                                                  .SetUser()
                                                                                                  .Set(ScopeField.Environment, project.Id)
                                                                                          ), cancellationToken );
            // Checks the git resources now set on the release against the channel's rules.
            selectedGitResourcesMustPassChannelRules.Check(release, releaseChannel, expandedProcess, cancellationToken);
            // Only steps that deploy another project's release are given a child release version
            // here.
            await AddLatestReleaseVersionWhereNoneExplicitlyProvided(queryExecutor, release, expandedProcess.GetEnabledDeployReleaseActions(), cancellationToken);
            // Only resolved enabled actions marked as usable for project versioning can act as the
            // version donor.
            SetVersionFromVersioningStrategy(queryExecutor, project, release, expandedProcess.GetAllResolvedEnabledActions().Where(a => a.CanBeUsedForProjectVersioning), variables, projectChannels);

            // Build information is written only for a success result; any other result leaves the
            // release's build information unchanged without failing creation.
            if (releaseBuildInformationCalculator.DetermineBuildInformation(queryExecutor, project, release.Version, release.SelectedPackages, packageActions, variables) is ISuccessResult<List<ReleasePackageVersionBuildInformation>> buildInformation)
                release.ChangeBuildInformation(buildInformation.Value);
            
            // Notes are built last, after version, packages and build information are set on the
            // release they are given.
            release.ChangeReleaseNotes(releaseNotesEvaluator.BuildReleaseNotes(release, variables));

            // The event is published only after the insert completes, and it carries the id of the
            // stored release.
            await queryExecutor.InsertAsync(release, cancellationToken);
            
            await mediator.Publish(new ReleaseEvent(ReleaseEventType.ReleaseCreated, release.Id), cancellationToken);
        }

        /// <summary>
        /// Sets release.Version from the donor package if one is configured, otherwise from the
        /// template if one is configured, otherwise leaves the caller's version. In every case the
        /// version must parse and must be unique within the project.
        /// </summary>
        void SetVersionFromVersioningStrategy(IOctopusQueryExecutor queryExecutor, Project project, Release release, IEnumerable<DeploymentAction> candidateVersioningSteps, VariableCollection variables, IReadOnlyCollection<Channel> channelsForProject)
        {
            if (release.DeploymentSettings.VersioningStrategy.DonorPackage != null)
            {
                // The donor step must be among the versioning candidates; a disabled step or one
                // that cannot be used for versioning fails here.
                var versionPackageStep = candidateVersioningSteps.GetOrNullByIdOrName(release.DeploymentSettings.VersioningStrategy.DonorPackage.DeploymentActionId);
                if (versionPackageStep == null)
                {
                    throw new ReleaseCreationFailedException($"Failed to determine the version from package step from the version strategy for project {project.Name}");
                }

                PackageReferenceIdOrName? packageReferenceId = release.DeploymentSettings.VersioningStrategy.DonorPackage.PackageReferenceId;
                // With a package reference id, the donor reference's name is looked up on the
                // step; without one, the empty name is matched.
                var versionPackageReferenceName = packageReferenceId != null ? versionPackageStep.Packages.GetByIdOrName(packageReferenceId).Name : "";
                // Copies the version already chosen for that step and reference, compared
                // case-insensitively by reference name, so packages must be filled in first.
                release.ChangeVersion(release.SelectedPackages.Find(p => p.ActionName == versionPackageStep.Name && versionPackageReferenceName.Equals(p.PackageReferenceName, StringComparison.OrdinalIgnoreCase)).Version);
            }
            else if (release.DeploymentSettings.VersioningStrategy.Template != null)
            {
                var version = GetVersionFromTemplate(project, release, variables, queryExecutor, channelsForProject);
                // A template that evaluates to empty or whitespace fails creation rather than
                // leaving the release without a version.
                if (string.IsNullOrWhiteSpace(version))
                {
                    throw new ReleaseCreationFailedException($"Failed to determine the version using the version template from the version strategy for project {project.Name}");
                }
                release.ChangeVersion(version);

                // A templated version must start with a numeric part so later releases can
                // auto-increment it; for example, a template that resolves to text first is
                // rejected.
                if (!ReleaseNumberValidationRule.TemplatedVersionCanBeAutoIncremented(release.Version))
                {
                    throw new ReleaseCreationFailedException($"The version template for project '{project.Name}' generated '{release.Version}'. " +
                                                             $"Versions that do not start with a numeric component cannot be auto-incremented on future releases. " +
                                                             $"Check the template does not include variables that resolve to non-numeric text.");
                }
            }

            if (VersionFactory.TryCreateOctopusVersion(release.Version) == null)
            {
                throw new ReleaseCreationFailedException("The release number '" + release.Version + "' does not appear to be a valid semantic version number. The version must consist of between 1 and 4 number only parts before the optional pre-release part. e.g. 2, 2.1, 2.4.0.23, 2.4-beta and 1-beta.2");
            }

            // Fails when another release of the same project already has this version, so the
            // duplicate is never inserted.
            if (queryExecutor.Query<Release, ReleaseId>().Where(x => x.ProjectId == project.Id.ToProjectId() && x.Version == release.Version).FirstOrDefault() is not null)
            {
                throw new DuplicateReleaseVersionException($"Release was not created because release version {release.Version} already exists for project {project.Name}.");
            }
        }

        /// <summary>
        /// Runs two passes over the enabled package actions that are unrestricted or belong to this
        /// channel. The first pass records versions fixed on the steps, after checking them against
        /// caller selections and channel rules. The second pass fills every reference still without
        /// a selection with the latest feed version that meets the channel rules.
        /// </summary>
        async Task AddLatestOrFixedPackageWhereNoneExplicitlyProvided(IOctopusQueryExecutor queryExecutor, Channel channel, Release release, IProcess deploymentProcess, PackageReferenceResolver packageReferenceResolver, CancellationToken cancellationToken)
        {
            // Feeds are read once, with all-permissions access, so matching a step's feed does not
            // depend on the caller's feed permissions.
            var feeds = queryExecutor.AsUserWithAllPermissions().Query<Feed>().ToList();
            // An action with no channel list applies to every channel; otherwise it must list this
            // channel.
            var actionsWithPackages = deploymentProcess.GetEnabledPackageActions().Where(a => a.Channels.IsNullOrEmpty() || a.Channels.Contains(channel.Id.ToChannelIdOrName()));

            foreach (var deploymentAction in actionsWithPackages)
            {
                foreach (var packageReference in deploymentAction.Packages)
                {
                    if (packageReference.Version is not null)
                    {
                        // A caller selection for the same step and reference that names a
                        // different version conflicts with the step's fixed version and fails
                        // creation.
                        if (release.SelectedPackages.Any(selectedPackage => selectedPackage.ActionName == deploymentAction.Name
                                                                         && packageReference.NameMatches(selectedPackage.PackageReferenceName)
                                                                         && selectedPackage.Version != packageReference.Version))
                        {
                            throw new ReleaseCreationFailedException($"A package version was specified for '{(!string.IsNullOrEmpty(packageReference.Name) ? deploymentAction.Name + ":" + packageReference.Name : deploymentAction.Name)}' but version '{packageReference.Version}' is already specified on the step.");
                        }

                        // If the package already has an explicit value, check if that value will satisfy current channel rules.  
                        var packageVersion = new PackageStepVersion(deploymentAction.Name, packageReference.Name, packageReference.Version);
                        // A fixed step version is still checked against the channel's version rule
                        // for that step and package.
                        if (selectedPackagesPassChannelRules.ViolatesVersionRule(channel, packageVersion, deploymentAction))
                        {
                            throw new ReleaseCreationFailedException($"The package version '{packageReference.Version}' set on the step for '{(!string.IsNullOrEmpty(packageReference.Name) ? deploymentAction.Name + ":" + packageReference.Name : deploymentAction.Name)}' does not satisfy the channel version rules.");
                        }

                        // Adding the fixed version makes the second pass treat this reference as
                        // already selected.
                        release.SelectedPackages.Add(packageVersion);
                        continue; //skip to the next package
                    }
                }
            }

            // Only references that have no selected entry by action name and reference name reach
            // the feed lookup, so caller selections and fixed versions are kept.
            foreach (var deploymentAction in actionsWithPackages)
            {
                foreach (var packageReference in deploymentAction.Packages.Where(pkg => 
                                                                                     release.SelectedPackages.None(selectedPackage =>  selectedPackage.ActionName == deploymentAction.Name 
                                                                                                                                   && pkg.NameMatches(selectedPackage.PackageReferenceName))))
                {
                    // Package and feed ids are resolved through the resolver, which has the
                    // release's variables and channel, so variable-based ids are evaluated before
                    // use.
                    var packageId = await packageReferenceResolver.ResolvePackageId(deploymentAction, packageReference, cancellationToken);
                    var feedId = await packageReferenceResolver.ResolveFeedId(deploymentAction, packageReference, cancellationToken);
                    // The feed is matched by name or id against the feeds read at the start.
                    var feed = GetFeedByNameOrId(feeds, feedId, deploymentAction.Name);
                    // The release's own channel is passed, so a channel rule for this step and
                    // package narrows the candidate versions.
                    var latestVersion = await GetLatestVersionFromFeedThatSatisfiesChannelRules(queryExecutor, feed.Id.ToFeedId(), packageId, packageReference, release.ChannelId, deploymentAction, cancellationToken);
                    if (latestVersion == null)
                    {
                        throw new ReleaseCreationFailedException("Failed to find latest version for package " + packageId);
                    }
                    // A null result from ToString is stored as an empty version string.
                    release.SelectedPackages.Add(new PackageStepVersion(deploymentAction.Name, packageReference.Name, latestVersion.Version.ToString() ?? string.Empty));
                }
            }
        }

        /// <summary>
        /// A feed reference still containing "#{" means variable substitution did not resolve, so
        /// it fails with a feed-variable message before any lookup.
        /// </summary>
        static Feed GetFeedByNameOrId(IEnumerable<Feed> availableFeeds, FeedIdOrName feedIdOrName, string actionName)
        {
            if (feedIdOrName.Value.Contains("#{"))
                throw new ReleaseCreationFailedException($"The feed '{feedIdOrName}' referenced by the step '{actionName}' in this project could not be resolved. Please review your feed variable.");

            // The first feed whose IsMatch accepts the id or name is used.
            var feedOrNull = availableFeeds.FirstOrDefault(f => f.IsMatch(feedIdOrName));
            if (feedOrNull == null)
                throw new ReleaseCreationFailedException($"The feed '{feedIdOrName}' referenced by the step '{actionName}' in this project no longer exists.");

            return feedOrNull;
        }

        /// <summary>
        /// For deploy-release steps with no selected entry under their name, picks the latest
        /// release of the target project that meets channel rules. The target project id is read
        /// from the step's properties.
        /// </summary>
        async Task AddLatestReleaseVersionWhereNoneExplicitlyProvided(IWriteQueryExecutor queryExecutor, Release release, IEnumerable<DeploymentAction> deployReleaseSteps, CancellationToken cancellationToken)
        {
            // A step is treated as specified if any SelectedPackages entry carries its action
            // name, whatever the package reference name.
            var actionsForWhichNoVersionWasSpecified = deployReleaseSteps.Where(s => release.SelectedPackages.All(p => p.ActionName != s.Name)).ToList();
            if (actionsForWhichNoVersionWasSpecified.None())
                return;

            // Child releases are listed through the first feed of type OctopusProject; First
            // throws if no such feed exists.
            var builtInReleaseFeed = queryExecutor.Query<Feed>().Where(f => f.FeedType == FeedType.OctopusProject).First();

            foreach (var deploymentAction in actionsForWhichNoVersionWasSpecified)
            {
                // The target project id is evaluated from the action's properties, so it can come
                // from a variable.
                var projectId = deploymentAction.Properties.GetAndEvaluate(SpecialVariables.Action.DeployRelease.ProjectId);
                // Passing null for the package reference means no channel rule can match below, so
                // the search uses default options.
                var latestVersion = await GetLatestVersionFromFeedThatSatisfiesChannelRules(queryExecutor, builtInReleaseFeed.Id.ToFeedId(), projectId, null, release.ChannelId, deploymentAction, cancellationToken);
                if (latestVersion == null)
                {
                    // The project is loaded only to name it in the error; LoadRequired requires
                    // the id to refer to an existing project.
                    var project = queryExecutor.LoadRequired<Project>(projectId);
                    throw new ReleaseCreationFailedException("Failed to find latest release for project '" + project.Name + "'");
                }
                release.SelectedPackages.Add(new PackageStepVersion(deploymentAction.Name, latestVersion.Version.ToString() ?? string.Empty));
            }
        }

        /// <summary>
        /// Returns the first version the feed lists for the package, filtered by the channel rule
        /// that names this action and package reference, or null when none is found.
        /// </summary>
        async Task<PackageVersion?> GetLatestVersionFromFeedThatSatisfiesChannelRules(IReadQueryExecutor queryExecutor, FeedId feedId, string packageId, PackageReference? packageReferenceId, ChannelId channelId, DeploymentAction action, CancellationToken cancellationToken)
        {
            var feed = queryExecutor.Load<Feed>(feedId.Value);

            var channel = await channelRepository.GetAsync(channelId.Value, cancellationToken);
            // A rule matches only if one of its entries names this action and a non-null package
            // reference that matches; SingleOrDefault throws if more than one rule matches.
            var rule = channel.Rules.SingleOrDefault(rule => rule.DeploymentActionPackages.Any(x => action.IsMatch(x.DeploymentActionId) && packageReferenceId != null && packageReferenceId.IsMatch(x.PackageReferenceId)));

            var packageFeed = packageFeedFactory.CreatePackageFeed(feed);

            // With a matching rule, the search uses the rule's version range, allows pre-releases,
            // and filters pre-release tags with the rule's Tag as a regular expression; otherwise
            // the default search options apply.
            var searchOptions = rule != null
                ? new PackageVersionSearchOptions {VersionRange = rule.VersionRange, PreReleaseTag = rule.Tag == null ? null : new Regex(rule.Tag), AllowPreReleases = true}
                : new PackageVersionSearchOptions();

            // Only the version list is used; the second tuple element is discarded, and
            // cancellationToken is not passed to the feed call.
            var (packageVersions, _) = await packageFeed.ListVersions(packageId, logger, searchOptions, CancellationToken.None, 0, 1, false);

            // The first listed version is taken as the latest; an empty list gives null, which
            // callers turn into a ReleaseCreationFailedException.
            return packageVersions.FirstOrDefault();
        }

        /// <summary>
        /// Loads each channel's latest release for the project, newest assembly time first, and
        /// passes them to the public overload.
        /// </summary>
        string GetVersionFromTemplate(Project project,
                                      Release release,
                                      VariableCollection variables,
                                      IOctopusQueryExecutor queryExecutor,
                                      IReadOnlyCollection<Channel> channels)
        {
            var latestChannelReleases = releaseDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                                                            .GetLatestByProjectChannelQuery(new[] {project.Id})
                                                            .OrderByDescending(x => x.Assembled)
                                                            .ToList();

            return GetVersionFromTemplate(project, release.DeploymentSettings, release.ChannelId, variables, latestChannelReleases, channels);
        }

        /// <summary>
        /// Evaluates the template in the project and channel scope. If the result is a version
        /// mask, it applies the mask to the newest existing release version that fits it; otherwise
        /// it returns the evaluated text. For example, a template that evaluates to "2.4.0" is not
        /// a mask and is returned unchanged.
        /// </summary>
        public string GetVersionFromTemplate(Project project,
                                             ReleaseDeploymentSettings settings,
                                             ChannelId channelId,
                                             VariableCollection variables,
                                             IReadOnlyCollection<Release> latestChannelReleases,
                                             IReadOnlyCollection<Channel> allChannels)
        {
            // The scope includes project, channel and process owner, so channel-scoped variables
            // in the template resolve for this release's channel.
            var variableDictionary = variables.ToDictionary(new ScopeScenario(new ScopeSpecificationBuilder
                                                                {
                                                                    { ScopeField.Project, project.Id },
                                                                    { ScopeField.Channel, channelId.Value },
                                                                    { ScopeField.ProcessOwner, true.ToString() }
                                                                }), tagTesterFactory);
            // The template is stored as a variable so that reading it back below evaluates any
            // variables it contains.
            variableDictionary.Set("OctopusReleaseTemplateVersion", settings.VersioningStrategy.Template!);

            // Adds variables derived from the latest release of each channel, so the template can
            // refer to earlier versions.
            VersioningStrategyExtensions.ContributeVersionTemplateVariables(variableDictionary, latestChannelReleases, allChannels, channelId);

            var version = variableDictionary.Get("OctopusReleaseTemplateVersion");
            var mask = octopusVersionMaskParser.Parse(version);

            // A non-mask evaluation is the final version and needs no existing releases.
            if (!mask.IsMask)
                return version;

            // Every latest channel release version is parsed, so the list holds one entry per
            // channel that has a release.
            var versions = latestChannelReleases.Select(v => v.Version).Select(v => octopusVersionParser.Parse(v)).Cast<IVersion>().ToList();
            var latestMaskedVersion = mask.GetLatestMaskedVersions(versions).FirstOrDefault();
            // If the newest matching version's own text is still a mask, the evaluated template is
            // returned without applying the mask.
            if (latestMaskedVersion != null && octopusVersionMaskParser.Parse(latestMaskedVersion.OriginalString).IsMask)
                return version;

            // Applies the mask to the newest matching version, which is null when no existing
            // release fits the mask.
            version = octopusVersionMaskParser.ApplyMask(version, latestMaskedVersion).ToString();
            return version;
        }
    }
}
