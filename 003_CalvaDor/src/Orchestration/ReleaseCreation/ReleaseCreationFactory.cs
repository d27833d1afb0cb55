/*
 * Builds and saves a release inside a transaction supplied by the caller. CreateRelease loads the
 * project's deployment process and the release's channel. It then picks a version for every
 * package step the caller left unselected, builds the release-creation variables, and sets the
 * release version from the project's versioning strategy. Finally it snapshots the process and
 * variable sets, inserts the release and commits. The order matters: versioning from a donor step
 * reads that step's entry in SelectedPackages, which is present once the lookup has filled every
 * gap. Failures throw ReleaseCreationFailedException or DuplicateReleaseVersionException before
 * the insert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nevermore;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using CalvaDor.Orchestration.Deploy.Manifest;
using CalvaDor.Web.Api.Rules;
using Octopus.Shared.Util;
using Octopus.Variables;
using Octopus.Variables.Special;
using IPackage = Octopus.Core.Packages.IPackage;

namespace CalvaDor.Orchestration.ReleaseCreation
{
    public class ReleaseCreationFactory : IReleaseCreationFactory
    {
        readonly IDeploymentManifestFactory deploymentManifestFactory;

        public ReleaseCreationFactory(IDeploymentManifestFactory deploymentManifestFactory)
        {
            this.deploymentManifestFactory = deploymentManifestFactory;
        }

        /// <summary>
        /// Commits the caller's transaction and returns true; every failure path throws rather than
        /// returning false.
        /// </summary>
        public bool CreateRelease(IRelationalTransaction transaction, IPackageFeedFactory packageRepositoryFactory, Project project, Release release)
        {
            var deploymentProcess = transaction.LoadRequired<DeploymentProcess>(project.DeploymentProcessId);
            var channel = transaction.LoadRequired<Channel>(release.ChannelId);
            var packageActions = deploymentProcess.GetPackageActions();

            AddLatestPackageWhereNoneExplicitlyProvided(transaction, packageRepositoryFactory, release, packageActions);

            var variableCollection = BuildVariableCollection(transaction, project, channel, deploymentProcess);

            SetVersionFromVersioningStrategy(transaction, project, release, packageActions, variableCollection);

            ReleaseSnapshotter.SnapshotDeploymentProcess(transaction, release, project);
            ReleaseSnapshotter.SnapshotVariableSets(transaction, release, project);

            transaction.Insert(release);

            transaction.Commit();
            return true;
        }

        /// <summary>
        /// If the strategy has neither a donor step nor a template, the release keeps the version
        /// it arrived with. The duplicate-version check runs only on the donor path.
        /// </summary>
        static void SetVersionFromVersioningStrategy(IRelationalTransaction transaction, Project project, Release release, IList<DeploymentAction> packageSteps, VariableCollection variables)
        {
            if (project.VersioningStrategy.DonorPackageStepId != null)
            {
                // Step IDs are compared case-insensitively; SingleOrDefault throws if more than
                // one step matches.
                var versionPackageStep = packageSteps.SingleOrDefault(a => a.Id.Equals(project.VersioningStrategy.DonorPackageStepId, StringComparison.OrdinalIgnoreCase));
                if (versionPackageStep == null)
                {
                    throw new ReleaseCreationFailedException(string.Format("Failed to determine the version from package step from the version strategy for project {0}", project.Name));
                }

                // Copies the version of the package chosen for the donor step, matched by step
                // name.
                release.Version = release.SelectedPackages.Find(p => p.StepName == versionPackageStep.Name).Version;

                // The null check below relies on First returning null when no release has this
                // project and version.
                var exisitngRelease = transaction.Query<Release>().Where("[ProjectId] = @projectId AND [Version] = @version")
                    .Parameter("projectId", project.Id)
                    .Parameter("version", release.Version)
                    .First();

                if (exisitngRelease != null)
                {
                    throw new DuplicateReleaseVersionException(
                        string.Format("Release was not created because release version {0} already exists for project {1}.", release.Version, project.Name));
                }
            }

            else if (project.VersioningStrategy.Template != null)
            {
                var version = GetVersionFromTemplate(project, release.ChannelId, variables, transaction);

                // An empty or whitespace result from the template counts as failure.
                if (string.IsNullOrWhiteSpace(version))
                {
                    throw new ReleaseCreationFailedException(
                        string.Format("Failed to determine the version using the version template from the version strategy for project {0}", project.Name));
                }

                release.Version = version;
            }
        }

        /// <summary>
        /// Library variable sets that fail to load are dropped by NotNull. The variables of the
        /// remaining sets are flattened and passed alongside the project's own variables.
        /// </summary>
        VariableCollection BuildVariableCollection(IRelationalTransaction transaction, Project project, Channel channel, DeploymentProcess deploymentProcess)
        {
            var projectGroup = transaction.LoadRequired<ProjectGroup>(project.ProjectGroupId);
            var variableSet = transaction.LoadRequired<VariableSet>(project.VariableSetId);

            var cv = new VariableCollection();
            cv.AddRange(transaction.Load<LibraryVariableSet>(project.IncludedLibraryVariableSetIds)
                .NotNull()
                .Select(v => transaction.Load<VariableSet>(v.VariableSetId))
                .SelectMany(v => v.Variables)
                .ToList());

            var variables = deploymentManifestFactory.CreateReleaseCreationVariables(channel, project, deploymentProcess, projectGroup, variableSet.Variables, null, cv);
            return variables;
        }

        /// <summary>
        /// Example: with package steps A and B and only A already selected, B alone is looked up
        /// and added.
        /// </summary>
        static void AddLatestPackageWhereNoneExplicitlyProvided(IRelationalTransaction transaction, IPackageFeedFactory packageRepositoryFactory, Release release, IList<DeploymentAction> packageSteps)
        {
            //if package version is already present dont look up latest
            var packagesWhereNoVersionProvided = packageSteps.Where(s => release.SelectedPackages.All(p => p.StepName != s.Name));
            foreach (var step in packagesWhereNoVersionProvided)
            {
                var pkgId = step.Properties.Evaluate(SpecialVariables.Action.Package.PackageId);
                var feedId = step.Properties.Evaluate(SpecialVariables.Action.Package.FeedId);
                var feed = transaction.Load<Octopus.Core.Model.Feed.Feed>(feedId);
                var packageRepository = packageRepositoryFactory.CreatePackageFeed(feed);
                // Requests one version from the step's feed and treats it as the latest. No result
                // fails the whole release.
                var package = packageRepository.GetVersions(pkgId, CancellationToken.None, 0, 1).FirstOrDefault();

                if (package == null)
                {
                    throw new ReleaseCreationFailedException(string.Format("Failed to find latest version for package {0}", pkgId));
                }

                // This entry is what the donor-step lookup later finds by step name.
                release.SelectedPackages.Add(new PackageStepVersion(step.Name, package.Version.ToString()));
            }
        }

        /// <summary>
        /// Loads every channel of the project and the latest release per channel, newest Assembled
        /// first, then calls the overload below.
        /// </summary>
        static string GetVersionFromTemplate(Project project, string channelId, VariableCollection variables, IRelationalTransaction transaction)
        {
            var allChannels = transaction.Query<Channel>().Where("ProjectId", SqlOperand.Equal, project.Id).ToList();
            var latestChannelReleases = transaction.Query<LatestProjectChannelRelease>().View(Release.LatestByProjectChannelView)
                .Where("ProjectId", SqlOperand.Equal, project.Id)
                .OrderByDescending("Assembled")
                .ToList();

            return GetVersionFromTemplate(project, channelId, variables, latestChannelReleases, allChannels);
        }

        /// <summary>
        /// Takes the data preloaded, so it runs without a database. The template is stored as a
        /// variable scoped to the project, the channel and private values. The versioning strategy
        /// contributes its extra variables, and the variable is read back resolved.
        /// </summary>
        internal static string GetVersionFromTemplate(Project project, string channelId, VariableCollection variables, ICollection<LatestProjectChannelRelease> latestChannelReleases, ICollection<Channel> allChannels)
        {
            var variableScope = new ScopeSpecificationBuilder();
            variableScope.Add(ScopeField.Project, project.Id);
            variableScope.Add(ScopeField.Channel, channelId);
            variableScope.Add(ScopeField.Private, true.ToString());
            var varDictionary = variables.ToDictionary(new ScopeScenario(variableScope));

            varDictionary.Set("OctopusReleaseTemplateVersion", project.VersioningStrategy.Template);

            Octopus.Core.Model.Projects.VersioningStrategy.ContributeVersionTemplateVariables(varDictionary, latestChannelReleases, allChannels, channelId);

            return varDictionary.Get("OctopusReleaseTemplateVersion");
        }
    }
}
