/*
 * Handles an AcquirePackagesCommand by loading the deployment manifest, finding the included
 * actions that name a package, and turning each distinct package, version and feed into one guided
 * operation item. Packages whose action asks for a Tentacle download become
 * DownloadPackageOnTentaclesCommand items, and the rest become
 * DownloadAndPushPackageToTentaclesCommand items. All items run under the single Acquire
 * operation, with a parallelism limit taken from the deployment variables. ReceiveAsync creates
 * the persisted list, each PackageAcquiredEvent appends to it, and AcquireComplete reports the
 * whole list in a PackagesAcquiredEvent once the operation finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Guidance;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages;
using Octopus.Platform.Deployment.Messages.Deploy.Acquire;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Model.Projects;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Variables;
using Pipefish;
using Pipefish.Supervision;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    [Description("Package Acquisition")]
    public class PackageAcquisitionOrchestrator :
        PersistentActor<PackageAcquisitionData>,
        ICreatedByAsync<AcquirePackagesCommand>,
        IReceiveAsync<AcquirePackagesCommand>,
        IReceive<PackageAcquiredEvent>
    {
        /// <summary>
        /// The operation name is used both when the completion callback is registered and when the
        /// operation begins, so the two must match for AcquireComplete to run.
        /// </summary>
        const string Acquire = "Acquire";

        readonly IDeploymentManifestLoader deploymentManifestLoader;
        readonly IDocumentStore store;
        readonly ISupervisedActivity supervised;
        readonly Guided guided;

        public PackageAcquisitionOrchestrator(IDeploymentManifestLoader deploymentManifestLoader, IDocumentStore store)
        {
            this.deploymentManifestLoader = deploymentManifestLoader;
            this.store = store;
            // The configuration binds AcquireComplete to the Acquire operation, so the callback
            // fires when every item of that operation has completed.
            supervised =
                RegisterAspect(new SupervisedActivity(
                    config =>
                    {
                        config.Operation(Acquire).OnCompletion(AcquireComplete);
                    }
                ));

            // Guided is built on the supervised activity, so the items it starts report their
            // progress through that activity.
            guided = RegisterAspect(new Guided(supervised));
        }

        public async Task ReceiveAsync(AcquirePackagesCommand message)
        {
            // This replaces any earlier data, so the list reported at completion holds only the
            // events received after this command.
            Data = new PackageAcquisitionData { AcquiredPackages = new List<AcquiredPackage>() };

            supervised.Activity.Info("Making a list of packages to download");
            var deployment = await deploymentManifestLoader.LoadAsync(message.DeploymentId);
            // Only actions listed in the command are considered, and actions without a package are
            // dropped before any commands are built.
            var packageAcquisitions = GetStepPackageAcquisitions(deployment, message.IncludedActionIds);

            var variables = deployment.GetVariableDefinitions();
            // The deployment-level variables must be evaluated before the parallelism limit is
            // read from them. Action-level variables are evaluated separately for each action.
            variables.Evaluate();

            var maxParallelism = variables.GetInt32(SpecialVariables.Acquire.MaxParallelism);

            using (var session = store.SafeOpenSession())
            {
                // The session stays open while feeds are loaded for the grouping keys. The final
                // ToList runs the lazy projections, which create the log child nodes, before
                // BeginOperation receives the items. Server items come before Tentacle items.
                var operationItems = CreateServerDownloadCommands(session, deployment, packageAcquisitions)
                    .Concat(CreateTentacleDownloadCommands(session, deployment, packageAcquisitions)).ToList();

                guided.BeginOperation(
                    deployment.Deployment.TaskId,
                    deployment.Deployment.Id,
                    Acquire,
                    operationItems,
                    maxParallelism
                );
            }
        }

        /// <summary>
        /// For example, with included ids [A1] and package actions A1 and A2, only A1 is examined.
        /// If A1 has no package id, the result is empty.
        /// </summary>
        IList<ActionPackageAcquisition> GetStepPackageAcquisitions(IDeploymentManifest manifest, IList<string> includedActions)
        {
            return
                manifest.Process.GetPackageActions().Where(s => includedActions.Contains(s.Id)).Select(
                        s => TryGetActionPackageAcquisition(s, manifest))
                    .Where(s => s != null).ToList();
        }

        /// <summary>
        /// Returns null when the action names no package, which the caller filters out. It throws
        /// when a package is named but its version or feed is missing, and that failure stops the
        /// whole acquisition.
        /// </summary>
        ActionPackageAcquisition TryGetActionPackageAcquisition(DeploymentAction action, IDeploymentManifest manifest)
        {
            var variables = manifest.GetVariableDefinitions(action);
            variables.Evaluate();

            var packageId = variables.Get(SpecialVariables.Action.Package.NuGetPackageId);
            if (string.IsNullOrWhiteSpace(packageId))
                return null;

            var version = variables.Get(SpecialVariables.Action.Package.NuGetPackageVersion);
            if (string.IsNullOrWhiteSpace(version))
            {
                throw new ControlledFailureException(string.Format(
                    "The package '{0}' is required by '{1}', but no version has been specified.", packageId, action.Name));
            }

            var feedId = variables.Get(SpecialVariables.Action.Package.NuGetFeedId);
            if (string.IsNullOrWhiteSpace(feedId))
            {
                throw new ControlledFailureException(string.Format(
                    "The package '{0}' is required by '{1}', but no NuGet feed has been specified.", packageId, action.Name));
            }

            // The target roles travel with the acquisition but are not used when grouping or
            // building commands here.
            var roles = variables.GetStrings(SpecialVariables.Action.TargetRoles);

            var downloadOnTentacle = variables.GetFlag(SpecialVariables.Action.Package.ShouldDownloadOnTentacle);
            // The feed id is compared without regard to case. A built-in-feed package is always
            // handled by the server, whatever the Tentacle flag says.
            if (downloadOnTentacle && feedId.Equals(Feed.BuiltInId, StringComparison.OrdinalIgnoreCase))
            {
                supervised.Activity.VerboseFormat("The package '{0}' is configured for download on Tentacles, but uses the built-in feed. The setting will be ignored and the package pushed to the Tentacles.", packageId);
                downloadOnTentacle = false;
            }

            return new ActionPackageAcquisition(action.Id, packageId, version, feedId, downloadOnTentacle, roles);
        }

        /// <summary>
        /// Each acquired package is appended as it arrives. This relies on ReceiveAsync having
        /// created Data first.
        /// </summary>
        public void Receive(PackageAcquiredEvent message)
        {
            Data.AcquiredPackages.Add(message.AcquiredPackage);
        }

        void AcquireComplete()
        {
            // Data.AcquiredPackages holds one entry for each PackageAcquiredEvent received since
            // the command.
            supervised.SucceedWithInfo(new PackagesAcquiredEvent(Data.AcquiredPackages), "All packages have been downloaded");
        }

        static Feed GetFeed(IDocumentSession session, string feedId)
        {
            return session.LoadRequired<Feed>(feedId);
        }

        IEnumerable<GuidedOperationItem> CreateTentacleDownloadCommands(IDocumentSession session, IDeploymentManifest manifest,
            IEnumerable<ActionPackageAcquisition> acquisitions)
        {
            // Actions that share a package id, version and feed fall into one group. For example,
            // A1 and A2 both needing Foo 1.0 from feed F yield one command with step ids [A1, A2].
            var packages = acquisitions
                .Where(p => p.DownloadOnTentacle)
                .GroupBy(
                    s => new { s.PackageId, s.PackageVersion, Feed = GetFeed(session, s.FeedId) })
                .Select(
                    p =>
                        new
                        {
                            Steps = p.ToList(),
                            p.Key.Feed,
                            p.Key.PackageId,
                            p.Key.PackageVersion
                        })
                .Distinct()
                .ToList();

            // The list is logged at verbose level before any command is created, even when it is
            // empty.
            supervised.Activity.Verbose("The following packages will be downloaded directly by Tentacles:");
            foreach (var package in packages)
                supervised.Activity.VerboseFormat(" - {0} {1} (feed: {2})", package.PackageId, package.PackageVersion, package.Feed.Name);

            // The package id and version are wrapped in PackageMetadata, which the command carries
            // as its package.
            var combinations = packages
                .Select(
                    package => new { package, packageMetadata = new PackageMetadata(package.PackageId, package.PackageVersion) })
                .Select(
                    a =>
                        new
                        {
                            Package = a.packageMetadata,
                            a.package.Feed,
                            a.package.Steps
                        });

            return combinations
                .Distinct()
                .Select(
                    combination => new { combination, package = combination.Package })
                .Select(
                    a => new
                    {
                        a.combination,
                        a.package,
                        feed = a.combination.Feed
                    })
                .Select(
                    a =>
                    {
                        var commandDescription = "Acquire package " + a.package.PackageId + "." + a.package.Version;
                        // The child node is passed into the command, so the download's progress is
                        // logged beneath this entry.
                        var nodeReference = supervised.Activity.CreateChildFormat("Download package {0} {1} from NuGet feed {2} on applicable machines", a.package.PackageId, a.package.Version, a.feed.Name);
                        return
                            new GuidedOperationItem(commandDescription,
                                new DownloadPackageOnTentaclesCommand(nodeReference
                                    , manifest.Deployment.Id,
                                    a.feed.Id,
                                    a.combination.Steps.Select(s => s.StepId).ToList(),
                                    a.package));
                    });
        }

        IEnumerable<GuidedOperationItem> CreateServerDownloadCommands(IDocumentSession session,
            IDeploymentManifest manifest, IEnumerable<ActionPackageAcquisition> acquisitions)
        {
            // This is the complement of the Tentacle filter, so each acquisition goes to exactly
            // one of the two command lists. Grouping works as in the Tentacle path: one item per
            // package, version and feed.
            var packages = acquisitions
                .Where(p => !p.DownloadOnTentacle)
                .GroupBy(s => new { s.PackageId, s.PackageVersion, Feed = GetFeed(session, s.FeedId) })
                .Distinct()
                .Select(
                    p =>
                        new
                        {
                            Steps = p.ToList(),
                            p.Key.Feed,
                            p.Key.PackageId,
                            p.Key.PackageVersion
                        }).ToList();

            supervised.Activity.Verbose("The following packages will be downloaded by the CalvaDor:");
            foreach (var package in packages)
                supervised.Activity.VerboseFormat(" - {0} {1} (feed: {2})", package.PackageId, package.PackageVersion, package.Feed.Name);

            return packages.Select(package =>
            {
                var commandDescription = "Acquire package " + package.PackageId + "." + package.PackageVersion;
                // Each package gets its own child log node, created only when the caller
                // enumerates the result.
                var nodeReference = supervised.Activity.CreateChildFormat("Package {0} {1} from NuGet feed: {2}", package.PackageId, package.PackageVersion, package.Feed.Name);
                // The command carries every step id in the group, so one download serves all the
                // actions that share that package.
                return new GuidedOperationItem(commandDescription
                    , new DownloadAndPushPackageToTentaclesCommand(nodeReference, manifest.Deployment.Id, package.Feed.Id,
                        package.Steps.Select(s => s.StepId).ToList(),
                        new PackageMetadata(package.PackageId, package.PackageVersion)));
            });
        }
    }
}
