/*
 * Downloads one package from a feed onto the endpoints a deployment's steps need it on, then
 * checks that every endpoint got the same bytes. The creating command loads the manifest and picks
 * the endpoints. It decrypts the feed credentials and gives a supervised "Download" operation one
 * guided item per endpoint, capped by a parallelism variable. Each downloaded event records its
 * endpoint's hash and size. When the operation completes, a single shared hash produces a success
 * event, and differing hashes fail it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Platform.Deployment.Guidance;
using Octopus.Platform.Deployment.Logging;
using Octopus.Platform.Deployment.Messages.Deploy.Acquire;
using Octopus.Platform.Deployment.Packages;
using Octopus.Platform.Deployment.Server.Manifest;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.NuGet;
using Octopus.Platform.Documents.Persistence;
using Octopus.Platform.Security.MasterKey;
using Octopus.Platform.Util;
using Octopus.Platform.Variables;
using Pipefish;
using Pipefish.Supervision;
using Raven.Client;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class DownloadOnTentaclesOrchestrationData
    {
        public PackageMetadata Package { get; set; }

        /// <summary>
        /// Keyed by endpoint Squid and filled before the operation starts, so Receive can look up
        /// each reporting endpoint by the sender's Space.
        /// </summary>
        public Dictionary<string, TentacleDownloadVerification> Verifications { get; set; }

        public List<string> Steps { get; set; }
    }

    [Description("Package Download on Tentacles")]
    public class DownloadOnTentaclesOrchestrator : PersistentActor<DownloadOnTentaclesOrchestrationData>,
        ICreatedByAsync<DownloadPackageOnTentaclesCommand>,
        IReceiveAsync<DownloadPackageOnTentaclesCommand>,
        IReceive<TentaclePackageDownloadedEvent>
    {
        /// <summary>
        /// Used both to configure the supervised operation and to name the operation started by
        /// BeginOperation.
        /// </summary>
        private const string Download = "Download";
        readonly IDeploymentManifestLoader deploymentManifestLoader;
        readonly IDocumentStore store;
        readonly IMasterKeyEncryption encryption;
        readonly ISupervisedActivity supervised;
        readonly IGuided guided;
        
        public DownloadOnTentaclesOrchestrator(IDeploymentManifestLoader deploymentManifestLoader, IDocumentStore store, IMasterKeyEncryption encryption)
        {
            this.deploymentManifestLoader = deploymentManifestLoader;
            this.store = store;
            this.encryption = encryption;
            // The supervised aspect is registered first because Guided is built on it;
            // DownloadComplete runs when the Download operation completes.
            supervised = RegisterAspect(new SupervisedActivity(config => config.Operation(Download)
                .OnCompletion(DownloadComplete)));
            guided = RegisterAspect(new Guided(supervised));
        }

        public async Task ReceiveAsync(DownloadPackageOnTentaclesCommand message)
        {
            // Each command replaces Data, so verifications from any earlier command are discarded.
            Data = new DownloadOnTentaclesOrchestrationData
            {
                Package = message.Package,
                Verifications = new Dictionary<string, TentacleDownloadVerification>(),
                Steps = message.StepIds
            };

            var manifest = await deploymentManifestLoader.LoadAsync(message.DeploymentId);

            using (var session = store.SafeOpenSession())
            {
                var endpointsToAcquireOn = AcquisitionHelpers.GetAcquiringEndpoints(supervised.Activity, message.StepIds, manifest, session);
                // With no endpoints, the command succeeds at once with the package metadata it
                // received, and no hash check runs.
                if (endpointsToAcquireOn.Count == 0)
                {
                    supervised.Activity.Verbose("The package does not need to be downloaded on any machines");
                    supervised.Succeed(new PackageAcquiredEvent(new AcquiredPackage(Data.Steps, Data.Package)));
                    return;
                }

                // The password is decrypted once, and the same feed properties go into every
                // endpoint's command.
                var feed = session.LoadRequired<Feed>(message.FeedId);
                var feedProperties = new NuGetFeedProperties
                {
                    Id = feed.Id,
                    FeedUri = feed.FeedUri,
                    FeedUsername = feed.Username,
                    FeedPassword = feed.DecryptPassword(encryption)
                };

                var items = new List<GuidedOperationItem>();

                foreach (var acquire in endpointsToAcquireOn)
                {
                    var description = string.Format("Download {0} on {1}", Data.Package.PackageId, acquire);
                    items.Add(new GuidedOperationItem(
                        description,
                        new TentacleDownloadPackageCommand(supervised.Activity.CreateChild(description),
                            feedProperties,
                            message.Package,
                            manifest.Deployment.ForcePackageDownload),
                        acquire.Squid));

                    // Dictionary.Add throws if two endpoints share a Squid.
                    Data.Verifications.Add(acquire.Squid, new TentacleDownloadVerification
                    {
                        Squid = acquire.Squid,
                        EndpointDescription = acquire.ToString()
                    });
                }
                var variables = manifest.GetVariableDefinitions(null, null);
                variables.Evaluate();
                // Variables are evaluated before the read so the parallelism value is resolved; it
                // limits how many endpoint downloads BeginOperation runs at once.
                var maxConcurrency = variables.GetInt32(Octopus.Platform.Variables.SpecialVariables.Acquire.MaxParallelism);

                guided.BeginOperation(manifest.Deployment.TaskId, manifest.Deployment.Id, Download, items, maxConcurrency);
            }
        }

        public void Receive(TentaclePackageDownloadedEvent message)
        {
            // The indexer throws KeyNotFoundException for a sender that has no verification entry.
            var verification = Data.Verifications[message.GetMessage().From.Space];
            verification.Hash = message.Hash;
            verification.Size = message.Size;
        }

        void DownloadComplete()
        {
            supervised.Activity.Verbose("Verifying that the same package was downloaded on all machines");

            // For example, hashes A, A, B give two distinct values, so the check fails; an
            // endpoint that never reported keeps a null Hash, which counts as its own value.
            var differentHashes = Data.Verifications.Values.Select(v => v.Hash).Distinct().ToList();
            if (differentHashes.Count == 1)
            {
                supervised.Activity.Verbose("The package hash on all machines matched");
                // Only the first verification's size is used; sizes from the other endpoints are
                // not compared.
                var packageMetadata = new PackageMetadata(Data.Package.PackageId, Data.Package.Version, Data.Verifications.Values.First().Size)
                {
                    Hash = differentHashes.Single()
                };

                supervised.Succeed(new PackageAcquiredEvent(new AcquiredPackage(Data.Steps, packageMetadata)));
            }
            else
            {
                supervised.Activity.Warn(
                    "When comparing the hashes of the packages downloaded by each machine," +
                    " one or more machines returned a different hash for the package.");

                foreach (var verification in Data.Verifications.Values)
                {
                    // The endpoint name is cut to 30 characters and padded to 35 so the arrows
                    // line up across warning lines.
                    supervised.Activity.Warn(" - " + verification.EndpointDescription.FirstLineTrimmedTo(30).PadRight(35) + " -> " + verification.Hash);
                }

                supervised.Fail(
                    "When comparing the hashes of the packages downloaded by each machine," +
                    " one or more machines returned a different hash for the package." +
                    " Deployment will not proceed since this would result in inconsistencies" +
                    " between the files installed on different machines.");
            }
        }
    }
}
