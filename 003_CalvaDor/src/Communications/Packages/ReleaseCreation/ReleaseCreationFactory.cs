/*
 * Builds and stores a new release. It first fills in any package versions the caller left out, and
 * the child-release versions for deploy-release steps, using what each feed lists under the
 * channel's rules. Next it builds the project's variables as they will be at deployment time. It
 * then sets the release version, either from one selected package or from the project's version
 * template, and checks that the version parses as a semantic version. Finally it snapshots the
 * deployment process and variable sets and inserts the release. The order matters: the
 * version-from-package lookup reads SelectedPackages, so the packages must be filled first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Octopus.Core.Model.Feed;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Variables;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Variables;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Web.Api.Rules;
using Octostache;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace CalvaDor.Communications.Packages.ReleaseCreation
{
    public class ReleaseCreationFactory : IReleaseCreationFactory
    {
        private readonly IOctopusRelationalStore store;
        private readonly IDeploymentManifestFactory deploymentManifestFactory;
        private readonly IPackageFeedFactory packageFeedFactory;

        public ReleaseCreationFactory(
            IOctopusRelationalStore store,
            IDeploymentManifestFactory deploymentManifestFactory,
            IPackageFeedFactory packageFeedFactory
        )
        {
            this.store = store;
            this.deploymentManifestFactory = deploymentManifestFactory;
            this.packageFeedFactory = packageFeedFactory;
        }

        /// <summary>
        /// Steps run in a fixed order, and the release is inserted only at the end. Any exception
        /// thrown by the steps above therefore stops the release from being stored.
        /// </summary>
        public void CreateRelease(IOctopusQueryExecutor queryExecutor, Project project, Release release, IOctopusPrincipalInternal octopusPrincipal = null)
        {
            var deploymentProcess = queryExecutor.LoadRequired<DeploymentProcess>(project.DeploymentProcessId);
            var channel = queryExecutor.LoadRequired<Channel>(release.ChannelId);
            var space = queryExecutor.LoadRequired<Space>(release.SpaceId);

            // Add all latest packages
            AddLatestPackageWhereNoneExplicitlyProvided(queryExecutor, release, deploymentProcess.GetPackageActions());

            // Add latest release
            AddLatestReleaseVersionWhereNoneExplicitlyProvided(queryExecutor, release, deploymentProcess.GetDeployReleaseActions());

            //Create a copy of variables as they will be at the time of deployment
            var variables = BuildVariableCollection(queryExecutor, project, channel, deploymentProcess, space);

            // Only enabled actions marked as usable for project versioning are offered as the
            // donor package's step.
            SetVersionFromVersioningStrategy(
                queryExecutor, project, release,
                deploymentProcess.AllEnabledActions.Where(a => a.CanBeUsedForProjectVersioning),
                variables);

            var snapshotter = new ReleaseSnapshotter(store, queryExecutor, release, project, octopusPrincipal);
            snapshotter.SnapshotDeploymentProcess();
            snapshotter.SnapshotVariableSets();
            
            queryExecutor.Insert(release);
        }
        
        /// <summary>
        /// A donor package takes precedence over a template. If the strategy has neither, the
        /// version supplied on the release is kept. In every case the final version must parse as a
        /// semantic version, or creation fails.
        /// </summary>
        static void SetVersionFromVersioningStrategy(
            Nevermore.IQueryExecutor queryExecutor,
            Project project, Release release,
            IEnumerable<DeploymentAction> candidateVersioningSteps,
            VariableCollection variables)
        {
            if (project.VersioningStrategy.DonorPackage != null)
            {
                // SingleOrDefault matches step ids case-insensitively. No match raises
                // ReleaseCreationFailedException, while more than one match throws from
                // SingleOrDefault itself.
                var versionPackageStep = candidateVersioningSteps.SingleOrDefault(a => a.Id.Equals(project.VersioningStrategy.DonorPackage.DeploymentActionId, StringComparison.OrdinalIgnoreCase));
                if (versionPackageStep == null)
                    throw new ReleaseCreationFailedException("Failed to determine the version from package step from the version strategy for project " + project.Name);

                var versionPackageReferenceId = project.VersioningStrategy.DonorPackage.PackageReferenceId;

                // When a reference id is given, Single requires exactly one package on the step
                // with that id. Otherwise the empty string is used as the name to look up.
                var versionPackageReferenceName = !String.IsNullOrEmpty(versionPackageReferenceId) ? versionPackageStep.Packages.Single(pkg => pkg.Id.Equals(versionPackageReferenceId, StringComparison.OrdinalIgnoreCase)).Name : "";

                // This finds the version chosen for that step and package, matching the reference
                // name case-insensitively. That entry may have been added by
                // AddLatestPackageWhereNoneExplicitlyProvided earlier in CreateRelease.
                release.Version = release.SelectedPackages.Find(p => p.ActionName == versionPackageStep.Name && versionPackageReferenceName.Equals(p.PackageReferenceName, StringComparison.OrdinalIgnoreCase)).Version;

                // The uniqueness check for the project and version is made only on the
                // donor-package path.
                if (queryExecutor.Query<Release>().Where("[ProjectId] = @projectId AND [Version] = @version")
                        .Parameter("projectId", project.Id)
                        .Parameter("version", release.Version).First() != null)
                    throw new DuplicateReleaseVersionException("Release was not created because release version " + release.Version + " already exists for project " + project.Name + ".");
            }
            else if (project.VersioningStrategy.Template != null)
            {
                var version = GetVersionFromTemplate(project, release.ChannelId, variables, queryExecutor);
                if (string.IsNullOrWhiteSpace(version))
                    throw new ReleaseCreationFailedException("Failed to determine the version using the version template from the version strategy for project " + project.Name);
                release.Version = version;
            }
            
            if (!VersionFactory.TryCreateSemanticVersion(release.Version, out var semanticVersion))
                throw new ReleaseCreationFailedException("The release number '" + release.Version + "' does not appear to be a valid semantic version number. The version must consist of between 1 and 4 number only parts (separated by '.') before the optional pre-release part (after the '-'). e.g. 2, 2.1, 2.4.0.23, 2.4-beta and 1-beta.2");
        }

        /// <summary>
        /// The project's own variables go in as the variable set. The variables of every included
        /// library variable set that loads are merged into a single collection; library sets that
        /// come back null are dropped.
        /// </summary>
        VariableCollection BuildVariableCollection(Nevermore.IQueryExecutor queryExecutor, Project project, Channel channel, DeploymentProcess deploymentProcess, Space space)
        {
            var projectGroup = queryExecutor.LoadRequired<ProjectGroup>(project.ProjectGroupId);
            var variableSet = queryExecutor.LoadRequired<VariableSet>(project.VariableSetId);
            
            var libraryVariables = new VariableCollection();
            var includedVariableSets = queryExecutor.Load<LibraryVariableSet>(project.IncludedLibraryVariableSetIds)
                .NotNull()
                .Select(v => queryExecutor.Load<VariableSet>(v.VariableSetId))
                .SelectMany(v => v.Variables);
            libraryVariables.AddRange(includedVariableSets.ToList());

            return deploymentManifestFactory.CreateReleaseCreationVariables(channel, project, deploymentProcess, projectGroup, space, variableSet.Variables, null, libraryVariables);
        }

        /// <summary>
        /// Each package reference with no selection for this step gets a version from its own feed.
        /// A selection counts when its action name equals the step name and its reference name
        /// matches the package. For example, if a step has packages A and B and the caller chose B,
        /// only A is looked up. When nothing is found, creation fails and names the package id.
        /// </summary>
        void AddLatestPackageWhereNoneExplicitlyProvided(
            Nevermore.IQueryExecutor queryExecutor,
            Release release,
            IList<DeploymentAction> packageSteps)
        {
            foreach (var deploymentAction in packageSteps)
            {
                var packageReferences = deploymentAction.Packages
                    .Where(pkg => release.SelectedPackages
                        .None(
                            selectedPackage =>
                                selectedPackage.ActionName == deploymentAction.Name &&
                                pkg.NameMatches(selectedPackage.PackageReferenceName)));

                foreach (var packageReference in packageReferences)
                {
                    var packageId = packageReference.PackageId;
                    var feedId = packageReference.FeedId;

                    var latestVersion = GetLatestVersionFromFeedThatSatisfiesChannelRules(queryExecutor, feedId, packageId,
                        packageReference.Id, release.ChannelId, deploymentAction);
                    if (latestVersion == null)
                        throw new ReleaseCreationFailedException("Failed to find latest version for package " + packageId);
                    release.SelectedPackages.Add(new PackageStepVersion(deploymentAction.Name, packageReference.Name, latestVersion.Version.ToString()));
                }
            }
        }

        /// <summary>
        /// Deploy-release steps are filled only when SelectedPackages holds no entry at all for
        /// that step name. The child project's id is passed as the package id against the built-in
        /// feed, and no package reference id is given.
        /// </summary>
        void AddLatestReleaseVersionWhereNoneExplicitlyProvided(
            Nevermore.IQueryExecutor queryExecutor,
            Release release,
            IList<DeploymentAction> deployReleaseSteps)
        {
            var builtIn = queryExecutor.TableQuery<Feed>()
                .Where(f => f.FeedType == FeedType.BuiltIn)
                .First();

            // Add all latest releases
            var releasesWhichHavePackages = deployReleaseSteps
                .Where(s => release.SelectedPackages.All(p => p.ActionName != s.Name));

            foreach (var deploymentAction in releasesWhichHavePackages)
            {
                // The child project id is read from the action's properties through GetAndEvaluate
                // rather than as a raw string.
                var projectId = deploymentAction.Properties.GetAndEvaluate(Octopus.Core.Variables.SpecialVariables.Action.DeployRelease.ProjectId);

                var latestVersion = GetLatestVersionFromFeedThatSatisfiesChannelRules(queryExecutor, builtIn.Id, projectId, null, release.ChannelId, deploymentAction);
                if (latestVersion == null)
                {
                    // The child project is loaded only here, so the error message can show its
                    // name.
                    var project = queryExecutor.LoadRequired<Project>(projectId);
                    throw new ReleaseCreationFailedException("Failed to find latest release for project '" + project.Name + "'");
                }
                release.SelectedPackages.Add(new PackageStepVersion(deploymentAction.Name, latestVersion.Version.ToString()));
            }
        }

        /// <summary>
        /// A channel rule applies when it targets this action id and package reference id. The id
        /// is null for deploy-release steps, so a rule must also carry a null reference to match.
        /// SingleOrDefault throws if several rules match. A matching rule supplies a version range
        /// and an optional pre-release tag regex, with pre-releases allowed; otherwise default
        /// search options are used. The result is the first version the feed lists, or null when it
        /// lists none.
        /// </summary>
        PackageVersion GetLatestVersionFromFeedThatSatisfiesChannelRules(Nevermore.IQueryExecutor queryExecutor, string feedId, string packageId, string packageReferenceId, string channelId, DeploymentAction action)
        {
            var feed = queryExecutor.Load<Feed>(feedId);

            var tagSet = queryExecutor.LoadRequired<Channel>(channelId);
            var rule = tagSet.Rules.SingleOrDefault(r =>
                r.DeploymentActionPackages.Any(x => x.DeploymentActionId == action.Id && x.PackageReferenceId == packageReferenceId));
            
            var packageFeed = packageFeedFactory.CreatePackageFeed(feed);
            var searchOptions = rule != null
                ? new PackageVersionSearchOptions
                {
                    VersionRange = rule.VersionRange,
                    PreReleaseTag = rule.Tag == null ? null : new Regex(rule.Tag),
                    AllowPreReleases = true
                }
                : new PackageVersionSearchOptions();

            // take: 1 limits the listing to a single version. The count output is not used.
            var versions = packageFeed.ListVersions(packageId, CancellationToken.None, searchOptions, out var count, take: 1);
            return versions.FirstOrDefault();
        }

        /// <summary>
        /// Loads every channel of the project and the latest release per channel, newest assembled
        /// first. These are handed to the overload below, which runs no queries.
        /// </summary>
        static string GetVersionFromTemplate(Project project, string channelId, VariableCollection variables, Nevermore.IQueryExecutor queryExecutor)
        {
            var allChannels = queryExecutor.Query<Channel>().Where(nameof(Channel.ProjectId) + " = @projectId")
                .Parameter("projectId", project.Id)
                .ToList();

            var latestChannelReleases = queryExecutor.TableQuery<LatestProjectChannelRelease>()
                .View(Release.LatestByProjectChannelView)
                .Where(nameof(LatestProjectChannelRelease.ProjectId) + " = @projectId")
                .Parameter("projectId", project.Id)
                .OrderByDescending("Assembled")
                .ToList();

            return GetVersionFromTemplate(project, channelId, variables, latestChannelReleases, allChannels);
        }

        /// <summary>
        /// The variables are resolved for this project and channel. The template is stored under
        /// OctopusReleaseTemplateVersion, and the version-template variables are added from the
        /// latest channel releases and channels. Reading the same key back lets Octostache evaluate
        /// the template against the dictionary. A null or blank result makes the caller fail
        /// creation.
        /// </summary>
        internal static string GetVersionFromTemplate(Project project, string channelId, VariableCollection variables, ICollection<LatestProjectChannelRelease> latestChannelReleases, ICollection<Channel> allChannels)
        {
            var scope = new ScopeSpecificationBuilder();
            scope.Add(ScopeField.Project, (ScopeValue)project.Id);
            scope.Add(ScopeField.Channel, (ScopeValue)channelId);
            scope.Add(ScopeField.User, (ScopeValue)true.ToString());

            var dict = variables.ToDictionary(new ScopeScenario(scope));
            dict.Set("OctopusReleaseTemplateVersion", project.VersioningStrategy.Template);

            VersioningStrategy.ContributeVersionTemplateVariables(dict, latestChannelReleases, allChannels, channelId);
            
            return dict.Get("OctopusReleaseTemplateVersion", null);
        }
        
    }
}
