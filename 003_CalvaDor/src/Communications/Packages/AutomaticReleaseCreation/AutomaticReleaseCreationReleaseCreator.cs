/*
 * Decides which projects with automatic release creation should get a new release when one package
 * id and version is pushed, and builds those releases. GetReleasesToCreate first filters each
 * project: its configured step and package reference must resolve to the pushed id, and the chosen
 * channel must exist and accept the version. Each project that passes is captured as a
 * CreationData. The latest releases and process snapshots for those projects are then
 * batch-loaded, and a project is skipped if its latest release in that channel already selected an
 * equal or higher version. For every remaining project a Release is built, pinning the new version
 * on each matching package reference, and checked against channel rules. An instance is tied to
 * one package id and version, fixed at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Packages;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Variables;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.TinyTypes;
using Octopus.Variables;
using Octopus.Versioning;
using Serilog;
using Octopus.Time;

namespace CalvaDor.Communications.Packages.AutomaticReleaseCreation
{
    public class AutomaticReleaseCreationReleaseCreator
    {
        readonly IReleaseAndRunbookSnapshotCreationVariableLoader releaseAndRunbookSnapshotCreationVariableLoader;
        readonly ILogger logger;
        readonly IOctopusPrincipal octopusPrincipal;
        /// <summary>
        /// Only read when a release is actually built, so the space is resolved only if at least
        /// one release is created.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> spacePartition;
        readonly string packageId;
        readonly IVersion newPackageVersion;
        /// <summary>
        /// The three delegates are batch loaders, each called once per GetReleasesToCreate with an
        /// array of ids.
        /// </summary>
        readonly Func<ProjectId[], IReadOnlyList<DeploymentSettings>> getDeploymentSettings;
        readonly Func<ReleaseId[], IReadOnlyList<Release>> getReleases;
        readonly Func<DeploymentProcessIdentifier[], IReadOnlyList<DeploymentProcess>> getProcesses;
        readonly ILookup<ProjectId, Channel> channelsByProject;
        readonly ILookup<ProjectId, Release> latestReleaseByProject;
        /// <summary>
        /// Indexed directly by project id; a project missing here throws, which the catch in
        /// CollectCreationDataIfProjectMatchesThePackage turns into a skipped project.
        /// </summary>
        readonly IReadOnlyDictionary<ProjectId, DeploymentProcess> deploymentProcesses;
        readonly TagTesterFactory tagTesterFactory;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IClock clock;
        readonly ISelectedPackagesPassChannelRules selectedPackagesPassChannelRules;

        public AutomaticReleaseCreationReleaseCreator(IReleaseAndRunbookSnapshotCreationVariableLoader releaseAndRunbookSnapshotCreationVariableLoader, ILogger logger, IOctopusPrincipal octopusPrincipal, Lazy<ISpecificSpacePartition> spacePartition, string packageId, IVersion newPackageVersion, IReadOnlyList<Channel> channels, IReadOnlyList<Release> latestReleaseByProjectChannel, IReadOnlyDictionary<ProjectId, DeploymentProcess> deploymentProcesses, Func<ProjectId[], IReadOnlyList<DeploymentSettings>> getDeploymentSettings, Func<ReleaseId[], IReadOnlyList<Release>> getReleases, Func<DeploymentProcessIdentifier[], IReadOnlyList<DeploymentProcess>> getProcesses,
            TagTesterFactory tagTesterFactory, IOctopusQueryExecutor queryExecutor, IClock clock, ISelectedPackagesPassChannelRules selectedPackagesPassChannelRules)
        {
            this.releaseAndRunbookSnapshotCreationVariableLoader = releaseAndRunbookSnapshotCreationVariableLoader;
            this.logger = logger;
            this.octopusPrincipal = octopusPrincipal;
            this.spacePartition = spacePartition;
            this.packageId = packageId;
            this.newPackageVersion = newPackageVersion;
            this.getDeploymentSettings = getDeploymentSettings;
            this.getReleases = getReleases;
            this.getProcesses = getProcesses;
            this.tagTesterFactory = tagTesterFactory;
            this.queryExecutor = queryExecutor;
            this.deploymentProcesses = deploymentProcesses;
            this.clock = clock;
            this.selectedPackagesPassChannelRules = selectedPackagesPassChannelRules;
            // A lookup returns an empty sequence for an unknown project, so the FirstOrDefault
            // calls later yield null instead of throwing.
            channelsByProject = channels.ToLookup(c => c.ProjectId);
            // The input can hold one release per project and channel, so it is grouped by project
            // here and filtered by channel when a project is matched.
            latestReleaseByProject = latestReleaseByProjectChannel.ToLookup(c => c.ProjectId);
        }

        public async Task<IReadOnlyList<Release>> GetReleasesToCreate(IReadOnlyList<Project> projectsWithAutoCreateEnabled, CancellationToken cancellationToken)
        {
            var projectIds = projectsWithAutoCreateEnabled.Select(p => p.Id.ToProjectId()).ToArray();
            // ToDictionary throws if two settings share a project id. A project with no settings
            // entry fails later on the deploymentSettings lookup and is dropped by the catch.
            var deploymentSettingsByProjectId = getDeploymentSettings(projectIds).ToDictionary(s => s.ProjectId);

            var matchingProjects = new List<CreationData>();
            // Projects are checked one after another. A failing project returns null and is left
            // out, so it does not stop the others.
            foreach (var project in projectsWithAutoCreateEnabled)
            {
                var creationData = await CollectCreationDataIfProjectMatchesThePackage(project, deploymentSettingsByProjectId, cancellationToken);
                if (creationData != null)
                    matchingProjects.Add(creationData);
            }

            // Projects without a previous release in their channel have a null id and are dropped
            // here; they never reach the skip check's dictionaries.
            var latestReleaseIds = matchingProjects.Select(c => c.LatestRelease?.Id).WhereNotNull().Distinct().ToArray();
            var latestReleases = getReleases(latestReleaseIds).ToDictionary(r => r.Id);
            // The dictionary is keyed by process Id but read by each release's
            // ProjectDeploymentProcessSnapshotId in the skip check, so those two values must
            // coincide.
            var latestReleaseDeploymentProcessIds = getProcesses(latestReleases.Select(r => r.Value.ProjectDeploymentProcessSnapshotId).ToArray()).ToDictionary(r => r.Id);

            var releasesToCreate = new List<Release>();
            foreach (var matching in matchingProjects)
            {
                // The comparison uses the deployment process snapshot stored with the latest
                // release, not the project's current process.
                var skipReleaseCreation = await ShouldSkipReleaseCreationDueToLatestReleaseUsingAnEqualOrHigherVersionOfTheUploadedPackage(matching, latestReleases, latestReleaseDeploymentProcessIds, cancellationToken);
                if (!skipReleaseCreation)
                {
                    var release = await CreateReleaseAndSetPackageVersionForUploadedPackage(matching, cancellationToken);
                    releasesToCreate.Add(release);
                }
            }

            return releasesToCreate;
        }

        /// <summary>
        /// Runs the checks in a fixed order (enabled step, package reference, channel, resolved
        /// package id, channel version rules). It logs and returns null at the first one that
        /// fails, and also on any exception.
        /// </summary>
        async Task<CreationData?> CollectCreationDataIfProjectMatchesThePackage(Project project, Dictionary<ProjectId, DeploymentSettings> deploymentSettings, CancellationToken cancellationToken)
        {
            var projectId = project.Id.ToProjectId();
            try
            {
                var releaseCreationPackageReference = project.ReleaseCreationStrategy.ReleaseCreationPackage;
                var deploymentProcess = deploymentProcesses[projectId];
                // Only enabled package actions are searched, so a disabled step is reported the
                // same way as a missing one.
                var packageAction = deploymentProcess.GetEnabledPackageActions().GetOrNullByIdOrName(releaseCreationPackageReference?.DeploymentActionId);
                if (packageAction == null)
                {
                    logger.Warning("Automatic release creation strategy for project {ProjectName} specifies to use step {DeploymentActionId} but this step is disabled or absent.", project.Name, releaseCreationPackageReference.DeploymentActionId);
                    return null;
                }

                var package = packageAction.Packages.FirstOrDefault(p => p.IsMatch(releaseCreationPackageReference.PackageReferenceId));
                if (package == null)
                {
                    logger.Warning("Automatic release creation strategy for project {ProjectName} specifies to use package-reference {PackageReferenceId} from step {PackageAction} but this package reference could not be found.", project.Name, releaseCreationPackageReference.PackageReferenceId, packageAction.Name);
                    return null;
                }

                // A blank or whitespace channel id on the strategy means the project's default
                // channel.
                var channel = string.IsNullOrWhiteSpace(project.ReleaseCreationStrategy.ChannelId)
                    ? channelsByProject[projectId].FirstOrDefault(c => c.IsDefault)
                    : channelsByProject[projectId].FirstOrDefault(c => c.Id == project.ReleaseCreationStrategy.ChannelId);

                if (channel == null)
                {
                    logger.Warning("No release created for project {ProjectName} when package {PackageId} was pushed. Channel could not be loaded.", project.Name, packageId);
                    return null;
                }

                // Git-persisted projects are resolved against their default branch; all others use
                // the database-stored project.
                ProjectReference projectRef = project.PersistenceSettings is GitPersistenceSettings ? GitProjectReference.ForDefaultBranch(project) : new DatabaseProjectReference(project);

                // The resolver is kept in CreationData and reused when the release's packages are
                // selected, so the id is evaluated with the same project, channel and process both
                // times.
                var packageIdEvaluator = new ReleasePackageReferenceResolver(releaseAndRunbookSnapshotCreationVariableLoader, octopusPrincipal, projectRef, channel, deploymentProcess, tagTesterFactory, queryExecutor, null);
                var evaluatedPackageId = await packageIdEvaluator.ResolvePackageId(packageAction, package, cancellationToken);
                // Ids are compared ignoring case, so a pushed "myapp.web" matches a resolved
                // "MyApp.Web".
                if (!string.Equals(packageId, evaluatedPackageId, StringComparison.OrdinalIgnoreCase))
                {
                    logger.Information("No release created for {ProjectName} when package {PackageId} version {PackageVersion} was pushed. The {EvaluatedPackageId} did not match {PushedPackageId}.", project.Name, packageId, newPackageVersion, evaluatedPackageId, packageId);
                    return null;
                }

                // Both the configured reference and its alternate form must pass the channel's
                // version rules; if either fails, the project is skipped.
                var alternatePackageReference = releaseCreationPackageReference.ConvertToAlternatePackageReference(packageAction);
                if (!channel.SatisfiesVersionRules(releaseCreationPackageReference, newPackageVersion) ||
                    !channel.SatisfiesVersionRules(alternatePackageReference, newPackageVersion))
                {
                    logger.Information("No release created for project {ProjectName} when package {PackageId} version {PackageVersion} was pushed. Version rules for channel {ChannelName} were not satisfied.", project.Name, packageId, newPackageVersion, channel.Name);
                    return null;
                }

                // Only the latest release in the selected channel counts; null means the channel
                // has no release yet.
                var latestRelease = latestReleaseByProject[projectId].FirstOrDefault(l => l.ChannelId == channel.Id.ToChannelId());
                return new CreationData(packageIdEvaluator, project, channel, deploymentProcess, latestRelease, deploymentSettings[projectId]);
            }
            catch (Exception ex)
            {
                // The project id is attached to the exception's Data under the key "Project"
                // before it is logged.
                ex.Data.Add(nameof(Project), projectId);
                logger.Error(ex, "Error processing project {ProjectName} in {MethodName}.", project.Name, nameof(CollectCreationDataIfProjectMatchesThePackage));
                return null;
            }
        }

        /// <summary>
        /// Returns true to skip creation. Any exception also returns true, so a failed lookup leads
        /// to no release rather than a possibly duplicate one.
        /// </summary>
        async Task<bool> ShouldSkipReleaseCreationDueToLatestReleaseUsingAnEqualOrHigherVersionOfTheUploadedPackage(CreationData matching, Dictionary<ReleaseId, Release> latestReleases, Dictionary<DeploymentProcessIdentifier, DeploymentProcess> latestReleaseProcesses, CancellationToken cancellationToken)
        {
            try
            {
                if (matching.LatestRelease == null)
                {
                    logger.Information("There is no current release for {ProjectId}. Creating a new release.", matching.Project.Id);
                    return false;
                }

                // Both indexers throw if the batch loaders did not return the release or its
                // process; the catch treats that as a skip.
                var latestRelease = latestReleases[matching.LatestRelease.Id];
                var latestDeploymentProcess = latestReleaseProcesses[latestRelease.ProjectDeploymentProcessSnapshotId];
                ProjectReference projectRef = matching.Project.PersistenceSettings is GitPersistenceSettings ? GitProjectReference.ForDefaultBranch(matching.Project) : new DatabaseProjectReference(matching.Project);
                var packageIdResolver = new ReleasePackageReferenceResolver(releaseAndRunbookSnapshotCreationVariableLoader, octopusPrincipal, projectRef, matching.Channel, latestDeploymentProcess, tagTesterFactory, queryExecutor, null);

                // Every enabled package action matching the strategy's action id is examined, not
                // just the first.
                var packageActions = latestDeploymentProcess
                    .GetEnabledPackageActions()
                    .Where(action => action.IsMatch(matching.Project.ReleaseCreationStrategy.ReleaseCreationPackage.DeploymentActionId))
                    .ToList();

                foreach (var action in packageActions)
                {
                    foreach (var package in action.Packages)
                    {
                        // Package ids are resolved against the old snapshot, so a reference whose
                        // id came from a variable is evaluated as it was for that release.
                        var evaluatedPackageId = await packageIdResolver.ResolvePackageId(action, package, cancellationToken);
                        if (evaluatedPackageId != packageId)
                            continue;

                        // The previously selected version is found by action name and package
                        // reference name; a reference with no selected package yields null and
                        // does not block creation.
                        var latestSelectedPackageVersion = latestRelease.SelectedPackages.FirstOrDefault(p => p.ActionName == action.Name && package.NameMatches(p.PackageReferenceName))?.Version;
                        // If the previous release has 1.2.0 and 1.1.5 or 1.2.0 is pushed,
                        // CompareTo is at least 0 and creation is skipped. If 1.3.0 is pushed, the
                        // loop goes on. The stored version is parsed as a semantic version.
                        if (latestSelectedPackageVersion != null && VersionFactory.CreateSemanticVersion(latestSelectedPackageVersion, false).CompareTo(newPackageVersion) >= 0)
                        {
                            logger.Information("No release created for project {ProjectName} when package {PackageId} version {PackageVersion} was pushed. The previous release in channel {ChannelName} uses a package with the same name and greater or equal package version.", matching.Project.Name, packageId, newPackageVersion, matching.Channel.Name);
                            return true;
                        }
                    }
                }

                // Reached only when no matching reference in the latest release holds an equal or
                // higher version.
                logger.Information("There are no releases containing references to any newer package versions. Creating a new release.");
                return false;
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "No release created for project {ProjectName} when package {PackageId} version {PackageVersion} was pushed. An error occurred when looking for the current latest release.", matching.Project.Name, packageId, newPackageVersion);
                return true;
            }
        }

        /// <summary>
        /// Builds an unsaved Release in the matched channel and selects the pushed version for each
        /// package reference that resolves to the pushed id.
        /// </summary>
        async Task<Release> CreateReleaseAndSetPackageVersionForUploadedPackage(CreationData matching, CancellationToken cancellationToken)
        {
            // The project's deployment settings are copied into the release, so later changes to
            // the project do not alter it.
            var deploymentSettings = new ReleaseDeploymentSettings
            {
                ConnectivityPolicy = matching.DeploymentSettings.ConnectivityPolicy,
                VersioningStrategy = matching.DeploymentSettings.VersioningStrategy,
                DeploymentChangesTemplate = matching.DeploymentSettings.DeploymentChangesTemplate,
                DefaultGuidedFailureMode = matching.DeploymentSettings.DefaultGuidedFailureMode,
                DefaultToSkipIfAlreadyInstalled = matching.DeploymentSettings.DefaultToSkipIfAlreadyInstalled,
                ForcePackageDownload = matching.DeploymentSettings.ForcePackageDownload
            };
            // The id is allocated before construction because the Release constructor takes it.
            var releaseId = queryExecutor.AllocateId<Release, ReleaseId>();
            var release = new Release(
                releaseId,
                spacePartition.Value.GetSpaceId<Release>(),
                matching.Project.Id.ToProjectId(),
                matching.Channel.Id.ToChannelId(),
                null,
                deploymentSettings,
                clock.GetUtcTime(),
                matching.DeploymentSettings.ReleaseNotesTemplate,
                null);

            // Step variables are gathered so channel scoping can be evaluated for each action.
            var stepVariables = VariableCollectionUtilities.CollectStepVariables(matching.DeploymentProcess);
            // Only enabled package actions that apply to the matched channel get package
            // selections.
            var actions = matching.DeploymentProcess.GetEnabledPackageActions()
                .Where(action => action.AppliesToChannel(matching.Channel, new ReadOnlyVariableCollection(stepVariables), tagTesterFactory))
                .ToList();

            foreach (var action in actions)
            {
                // Several steps or references can resolve to the pushed id, and each gets its own
                // entry; references to other packages get no selection here.
                foreach (var packageReference in action.Packages)
                {
                    var evaluatedPackageId = await matching.PackageIdResolver.ResolvePackageId(action, packageReference, cancellationToken);
                    if (packageId.Equals(evaluatedPackageId, StringComparison.OrdinalIgnoreCase))
                        release.SelectedPackages.Add(new PackageStepVersion(action.Name, packageReference.Name, newPackageVersion.OriginalString));
                }
            }

            // Channel package rules are checked as the last step, after all selections are added,
            // so they see the complete set.
            selectedPackagesPassChannelRules.Check(matching.Project, release, matching.Channel, matching.DeploymentProcess);

            return release;
        }

        /// <summary>
        /// Holds what the matching pass found for one project, so the skip check and the release
        /// builder do not have to look it up again.
        /// </summary>
        class CreationData
        {
            public CreationData(PackageReferenceResolver packageIdResolver, Project project, Channel channel, DeploymentProcess deploymentProcess, Release latestRelease, DeploymentSettings deploymentSettings)
            {
                PackageIdResolver = packageIdResolver;
                Project = project;
                Channel = channel;
                DeploymentProcess = deploymentProcess;
                LatestRelease = latestRelease;
                DeploymentSettings = deploymentSettings;
            }
            public PackageReferenceResolver? PackageIdResolver { get; }
            public Project Project { get; }
            public Channel Channel { get; }
            public DeploymentProcess DeploymentProcess { get; }
            public Release? LatestRelease { get; }
            public DeploymentSettings DeploymentSettings { get; }
        }
    }
}
