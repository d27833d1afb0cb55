/*
 * Gets a package for a set of deployment steps and uploads it to every machine those steps target.
 * ReceiveAsync stores the step IDs in persisted Data and loads the deployment manifest. It then
 * takes the package either from the built-in repository on disk or by download from an external
 * feed, and records it in Data. Next it starts a guided "Upload Packages" operation with one
 * upload command per endpoint. When that operation completes, the supervision configuration calls
 * PackagesUploaded, which publishes PackageAcquiredEvent from Data. If no machines need the
 * package, the event is published at once and no operation starts.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NuGet.Lucene;
using Octopus.Platform.Deployment;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Deployment.Guidance;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy;
using Octopus.Platform.Deployment.Messages.Deploy.Acquire;
using Octopus.Platform.Deployment.Messages.PackageUpload;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Util;
using Octopus.Platform.Variables;
using Octopus.Core.Packages;
using Pipefish;
using Pipefish.Supervision;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    /// <summary>
    /// Persisted actor state, kept so that PackagesUploaded can build its event after the upload
    /// operation finishes.
    /// </summary>
    public class DownloadAndPushToTentaclesData
    {
        public List<string> StepIds { get; set; }
        public StoredPackage StoredPackage { get; set; }
    }

    [Description("Package Download/Upload")]
    public class DownloadAndPushToTentaclesOrchestrator : PersistentActor<DownloadAndPushToTentaclesData>,
        ICreatedByAsync<DownloadAndPushPackageToTentaclesCommand>,
        IReceiveAsync<DownloadAndPushPackageToTentaclesCommand>,
        IReceive<PackageUploadedEvent>
    {
        /// <summary>
        /// The same name links the OnCompletion registration to the operation started by
        /// BeginOperation.
        /// </summary>
        const string UploadPackages = "Upload Packages";

        readonly IDeploymentManifestLoader deploymentManifestLoader;
        readonly IPackageDownloader downloader;
        readonly IDocumentStore store;
        readonly ILucenePackageRepository builtInRepository;
        readonly IHomeConfiguration homeConfiguration;
        readonly ISupervisedActivity supervised;
        readonly IGuided guided;

        public DownloadAndPushToTentaclesOrchestrator(
            IDeploymentManifestLoader deploymentManifestLoader,
            IPackageDownloader downloader,
            IDocumentStore store,
            ILucenePackageRepository builtInRepository,
            IHomeConfiguration homeConfiguration)
        {
            this.downloader = downloader;
            this.deploymentManifestLoader = deploymentManifestLoader;
            this.store = store;
            this.builtInRepository = builtInRepository;
            this.homeConfiguration = homeConfiguration;

            supervised = RegisterAspect<SupervisedActivity>(new SupervisedActivity(config =>
            {
                config.Operation(UploadPackages)
                    .OnCompletion(PackagesUploaded);
            }));

            // Guided wraps the same supervised aspect, so the operations it runs report through
            // this actor's activity.
            guided = RegisterAspect<Guided>(new Guided(supervised));
        }

        public async Task ReceiveAsync(DownloadAndPushPackageToTentaclesCommand message)
        {
            Data = new DownloadAndPushToTentaclesData
            {
                StepIds = message.StepIds
            };

            var context = await deploymentManifestLoader.LoadAsync(message.DeploymentId);

            using (var session = store.SafeOpenSession())
            {
                // The built-in feed is read from local disk. Any other feed ID is loaded from the
                // session and downloaded, honouring the deployment's force-download flag.
                var storedPackage = message.FeedId == Feed.BuiltInId
                    ? GetPackageFromBuiltInFeed(message.Package)
                    : DownloadFromExternalFeed(message.FeedId, message.Package, context.Deployment.ForcePackageDownload, session);

                Data.StoredPackage = storedPackage;

                supervised.Activity.Verbose("Determining machines that need the package");
                var machines = AcquisitionHelpers.GetAcquiringEndpoints(supervised.Activity, message.StepIds, context, session);

                // With no target endpoints the actor succeeds at once, and PackagesUploaded is
                // never reached.
                if (machines.Count == 0)
                {
                    supervised.Activity.Verbose("The package does not need to be uploaded to any machines");
                    supervised.Succeed(new PackageAcquiredEvent(new AcquiredPackage(Data.StepIds, Data.StoredPackage.Metadata)));
                    return;
                }

                // Each item carries the stored package, the endpoint's Squid, the force-download
                // flag and a child log named after the machine.
                var operationItems = machines
                    .Select(machine => new GuidedOperationItem(
                        "Upload package to " + machine,
                        new UploadPackageCommand(
                            Data.StoredPackage,
                            machine.Squid,
                            context.Deployment.ForcePackageDownload,
                            supervised.Activity.CreateChild("Upload package to " + machine))))
                    .ToList();

                var variables = context.GetVariableDefinitions();
                // The variables are evaluated before the maximum-parallelism value is read, and
                // that value is passed to BeginOperation as the operation's parallelism.
                variables.Evaluate();
                var parallelism = variables.GetInt32(SpecialVariables.Acquire.MaxParallelism);

                guided.BeginOperation(context.Deployment.TaskId, context.Deployment.Id, UploadPackages, operationItems, parallelism);
            }
        }

        StoredPackage GetPackageFromBuiltInFeed(PackageMetadata package)
        {
            supervised.Activity.InfoFormat("Looking up the package location from in the built-in package repository...");
            var lucenePackage = (LucenePackage)builtInRepository.FindPackage(package.PackageId, new NuGet.SemanticVersion(package.Version));
            // A null result from FindPackage means the package is absent, and the deployment fails
            // with a controlled failure that names the package.
            if (lucenePackage == null)
                throw new ControlledFailureException(string.Format("The package {0} could not be located in the built-in repository.", package));

            // The package's stored relative path is resolved under the application home's
            // Repository\Packages folder and normalised to an absolute path.
            var path = Path.GetFullPath(Path.Combine(homeConfiguration.ApplicationSpecificHomeDirectory, "Repository\\Packages", lucenePackage.Path));
            var packageSize = lucenePackage.PackageSize;
            // A stored hash is reused, lowercased, only when it is non-empty and marked SHA1.
            // Otherwise the hash is computed from the package stream.
            var packageHash = !string.IsNullOrEmpty(lucenePackage.PackageHash) && lucenePackage.PackageHashAlgorithm == "SHA1"
                ? lucenePackage.PackageHash.ToLowerInvariant()
                : HashCalculator.Hash(lucenePackage.GetStream());

            var storedPackage = new StoredPackage(package.PackageId, package.Version, path, packageHash, packageSize);
            supervised.Activity.Verbose("SHA1 hash of package is: " + storedPackage.Hash);
            return storedPackage;
        }

        StoredPackage DownloadFromExternalFeed(string feedId, PackageMetadata package, bool forcePackageDownload, IDocumentSession session)
        {
            var feed = session.LoadRequired<Feed>(feedId);

            // Forcing a download makes the downloader bypass its cache; otherwise a cached copy
            // may be used.
            var cachePolicy = forcePackageDownload ? PackageCachePolicy.ForceRedownload : PackageCachePolicy.AllowUseFromCache;
            return downloader.Download(package, feed, cachePolicy, supervised.Activity);
        }

        /// <summary>
        /// Individual upload events are accepted but ignored, because completion is detected
        /// through the operation callback instead.
        /// </summary>
        public void Receive(PackageUploadedEvent message)
        {
            // Don't care about packages uploads... for now
        }

        /// <summary>
        /// Relies on Data.StepIds and Data.StoredPackage set in ReceiveAsync; it is invoked when
        /// the "Upload Packages" operation completes.
        /// </summary>
        void PackagesUploaded()
        {
            supervised.Succeed(new PackageAcquiredEvent(new AcquiredPackage(Data.StepIds, Data.StoredPackage.Metadata)));
        }
    }
}
