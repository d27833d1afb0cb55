/*
 * Downloads one dependency onto the server that runs the orchestration, not onto a deployment
 * target, and records the stored package in the caller's acquired-artifact list. The constructor
 * picks a details provider from the dependency identity. That provider supplies the log
 * description, the process-wide mutex key and the extra variables. Acquire opens a log block,
 * holds the mutex through the download, mapping and recording, then finishes the block and returns
 * the downloaded package. The post-staging and post-registration hooks complete at once without
 * doing anything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Packages;
using Octopus.Core.Threading;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    /// <summary>
    /// Acquires a package onto the CalvaDor itself, as opposed to a deployment target, and
    /// records it for every action that references it.
    /// </summary>
    public class AcquireServerPackageTask : IAcquisitionTask
    {
        /// <summary>
        /// Each reference here gets its own variable-data entry on the recorded package. An empty
        /// collection still records the package, but with no variable entries.
        /// </summary>
        readonly IReadOnlyCollection<ActionPackageReferenceName> actionPackagesReferences;
        readonly IDeploymentPackageDownloader deploymentPackageDownloader;
        /// <summary>
        /// Keyed by the provider's process key, so two deployments in this process that want the
        /// same dependency download it one after the other.
        /// </summary>
        readonly IProcessWideMutex processWideMutex;
        readonly ITaskLogFactory taskLogFactory;
        readonly IDependencyAcquisitionDetailsProvider dependencyAcquisitionDetailsProvider;

        public AcquireServerPackageTask(DependencyIdentity dependencyIdentity,
                                        IReadOnlyCollection<ActionPackageReferenceName> actionPackagesReferences,
                                        IDeploymentPackageDownloader deploymentPackageDownloader,
                                        IProcessWideMutex processWideMutex,
                                        ITaskLogFactory taskLogFactory)
        {
            DependencyIdentity = dependencyIdentity;
            this.actionPackagesReferences = actionPackagesReferences;
            this.deploymentPackageDownloader = deploymentPackageDownloader;
            this.processWideMutex = processWideMutex;
            this.taskLogFactory = taskLogFactory;

            // The provider is chosen once, from the identity and the downloader passed in, and
            // every Acquire call on this instance reuses it.
            dependencyAcquisitionDetailsProvider = new DependencyAcquisitionDetailsProviderFactory(deploymentPackageDownloader).GetProvider(dependencyIdentity);
        }

        public DependencyIdentity DependencyIdentity { get; }

        public async Task<IVersionedPackage> Acquire(List<AcquiredArtifactMapPackageData> acquiredArtifactMapPackageData,
                                                     ITaskLog stepTaskLog,
                                                     ITaskLog deploymentTargetTaskLog,
                                                     CancellationToken cancellationToken)
        {
            // The activity is disposed when the method returns or throws. StartActivity returns
            // null when nothing listens, and a using declaration accepts null.
            using var acquireServerPackageTracing = ExecutionsActivitySources.Packages.StartActivity("AcquireServerPackageTask.Acquire", ActivityKind.Internal);

            // The block is nested under the deployment target log, and all download messages go
            // into it.
            var blockLogContext = taskLogFactory.CreateBlock(deploymentTargetTaskLog,
                                                             "Download package {0}",
                                                             dependencyAcquisitionDetailsProvider.GetDependencyDescription(deploymentTargetTaskLog));
            var processKey = dependencyAcquisitionDetailsProvider.GetProcessKeyForCalvaDor();

            // The lock is released on disposal, including when the download throws. The wait
            // message and the block log are handed to the mutex with the cancellation token, so a
            // cancelled wait ends the call before anything is recorded.
            using (await processWideMutex.AcquireAsync(processKey,
                                                       $"Another deployment is currently downloading package {DependencyIdentity} for deployment on the CalvaDor.",
                                                       cancellationToken,
                                                       blockLogContext))
            {
                var downloaded = await deploymentPackageDownloader.DownloadDependency(blockLogContext, DependencyIdentity, cancellationToken);
                var executionStoredPackage = MapFromStoredPackageToExecutionsStoredPackage.Map(downloaded);

                var additionalVariables = await dependencyAcquisitionDetailsProvider.GetAdditionalVariables(blockLogContext, cancellationToken);

                // The same entry object is appended first and then filled by the loop, so the
                // caller's list sees every variable entry added below.
                var acquiredPackageReference = new AcquiredArtifactMapPackageData(null, executionStoredPackage);

                acquiredArtifactMapPackageData.Add(acquiredPackageReference);

                foreach (var actionPackagesReference in actionPackagesReferences)
                {
                    // Every reference shares the same additionalVariables instance. Two references
                    // yield one package entry holding two variable entries that point at the same
                    // variables.
                    acquiredPackageReference.AcquiredArtifactMapPackageVariableData
                                            .Add(new AcquiredArtifactMapPackageVariableData(actionPackagesReference, additionalVariables));
                }

                blockLogContext.Info($"Successfully downloaded {downloaded.PackageId} {downloaded.Version} ({downloaded.Size.ToFileSizeString()})");
                blockLogContext.Verbose("Stored package in " + downloaded.FullPath);
                // The block is finished only on this success path. If an earlier step throws, the
                // exception leaves the method without reaching this call.
                taskLogFactory.Finish(blockLogContext);

                // The return value is the downloader's package, not the mapped copy that was
                // stored in the list.
                return downloaded;
            }
        }

        public DependencyIdentity DetermineDependencyRequiredByPackageAcquisitionTask()
        {
            return DependencyIdentity;
        }

        /// <summary>
        /// Server packages need no registration after staging, so this returns a completed task.
        /// </summary>
        public Task RegisterPackageAfterStagingFrozen(ITaskLog deploymentTargetTaskLog, AcquiredArtifactMap acquiredArtifactMap, IVersionedPackage versionedPackage, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        public Task RegisterPackageAfterStaging(ITaskLog deploymentTargetTaskLog, List<PackageRegistrationData> packageRegistrationData, IVersionedPackage versionedPackage, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Nothing on the acquired artifact changes after registration for a server download.
        /// </summary>
        public Task UpdateAcquiredArtifactAfterRegistrationFrozen(IVersionedPackage versionedPackage, ITaskLog deploymentTargetTaskLog, AcquiredArtifactMap acquiredArtifactMap, CancellationToken cancellationToken,
                                                                  ModellingExecutionId executionId)
        {
            return Task.CompletedTask;
        }

        public Task UpdateAcquiredArtifactAfterRegistration(IVersionedPackage versionedPackage, ITaskLog deploymentTargetTaskLog, List<PackageArtifactSetData> packageArtifactSetData, CancellationToken cancellationToken, ModellingExecutionId executionId)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// AcquisitionTaskFactory calls this with the plan's identity and references, plus the
        /// downloader and git resource creator that CreateFromPlan receives.
        /// </summary>
        public delegate AcquireServerPackageTask Factory(DependencyIdentity dependencyIdentity,
                                                         IReadOnlyCollection<ActionPackageReferenceName> actionPackagesReferences,
                                                         IDeploymentPackageDownloader deploymentPackageDownloader,
                                                         IGitResourcePackageCreator gitResourcePackageCreator);
    }
}
