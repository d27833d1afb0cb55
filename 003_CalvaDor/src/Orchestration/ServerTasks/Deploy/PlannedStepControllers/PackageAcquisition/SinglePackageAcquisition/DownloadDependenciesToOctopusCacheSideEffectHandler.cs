/*
 * Downloads a step's dependencies into the server's package cache when a side-effect message
 * arrives, and answers with an event whether or not the download works. Handle maps the incoming
 * DTO identities to domain identities and builds a fresh AcquisitionTaskRunner from the injected
 * services. It lets the runner download into two empty mementos, one keyed by package identity and
 * one by Git resource identity. Both mementos are then snapshotted and mapped back to DTOs for a
 * succeeded event. If anything throws, the same snapshots go into a failed event with the mapped
 * error, so progress made before the failure is still reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Diagnostics;
using static Octopus.Core.Diagnostics.TaskLog;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Caching;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.PackageAcquisition;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition
{
    /// <summary>
    /// Holds only injected services; caches and the task log factory are created per message inside
    /// Handle, so one message's results never leak into another's event.
    /// </summary>
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class DownloadDependenciesToOctopusCacheSideEffectHandler : IHandleSideEffect<DownloadDependenciesToOctopusCacheSideEffect>
    {
        DownloadNowPackageDownloader packageDownloader;
        DownloadNowGitResourcePackageCacher packageCacher;
        readonly IEnumerable<ITaskLogAppender> appenders;
        readonly IAcquisitionTaskFactory acquisitionTaskFactory;
        readonly IMachineService machineService;
        readonly IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory;
        readonly IGitResourcePackageCreator gitResourcePackageCreator;
        readonly ILogger logger;

        public DownloadDependenciesToOctopusCacheSideEffectHandler(
            IAcquisitionTaskFactory acquisitionTaskFactory,
            IMachineService machineService,
            IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory,
            IGitResourcePackageCreator gitResourcePackageCreator,
            DownloadNowPackageDownloader downloadNowPackageDownloader,
            DownloadNowGitResourcePackageCacher downloadNowGitResourcePackageCacher,
            ILogger logger,
            IEnumerable<ITaskLogAppender> appenders)
        {
            this.packageDownloader = downloadNowPackageDownloader;
            this.packageCacher = downloadNowGitResourcePackageCacher;
            this.appenders = appenders;
            this.acquisitionTaskFactory = acquisitionTaskFactory;
            this.machineService = machineService;
            this.deploymentPackageDownloaderFactory = deploymentPackageDownloaderFactory;
            this.gitResourcePackageCreator = gitResourcePackageCreator;
            this.logger = logger;
        }

        public async Task Handle(DownloadDependenciesToOctopusCacheSideEffect message, IMessageHandlerContext context)
        {
            // Started from the incoming message headers and disposed when Handle returns, so the
            // activity covers the download, the snapshots and the publish.
            using var handlerActivity =
                ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle DownloadDependenciesToOctopusCacheSideEffect");

            // Built per message with a stateless state provider, so no task log state carries over
            // between messages.
            var taskLogFactory = new TaskLogFactory(appenders, new StatelessTaskLogStateProvider());
            // Both mementos are declared outside the try so the catch block can still snapshot
            // whatever was recorded before the exception.
            var packageCache = new DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage>();
            var gitPackageCache = new DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage>();

            try
            {
                // Distinct removes duplicates by DependencyIdentity equality, so a list of A, A, B
                // reaches the runner as A, B.
                var dependencyIdentities = message.DependencyIdentities
                    .Select(MapFromDependencyIdentityDtoToDependencyIdentity.Map)
                    .Distinct()
                    .ToList();

                var acquisitionTaskRunner = new AcquisitionTaskRunner(
                    taskLogFactory,
                    acquisitionTaskFactory,
                    machineService,
                    gitResourcePackageCreator,
                    packageDownloader,
                    packageCacher,
                    deploymentPackageDownloaderFactory,
                    logger);

                // The runner receives both mementos; whatever it records in them is what the
                // snapshots below report.
                await acquisitionTaskRunner.DownloadDependenciesToCache(
                    message.CorrelationId,
                    dependencyIdentities,
                    packageCache,
                    gitPackageCache,
                    MapFromPackageCachePolicyDtoToPackageCachePolicy.Map(message.PackageCachePolicy),
                    context.CancellationToken);

                // Snapshots are taken only after the download call has finished, so they reflect
                // the final state of both caches.
                var packageMementoDto = await SnapshotPackageMementos(packageCache, context.CancellationToken);
                var gitResourceMementoDto = await SnapshotGitResourceMementos(gitPackageCache, context.CancellationToken);

                await context.Publish(new DownloadDependenciesToOctopusCacheSucceededEvent(
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    packageMementoDto,
                    gitResourceMementoDto
                ));
            }
            catch (Exception ex)
            {
                var packageMementoDto = await SnapshotPackageMementos(packageCache, context.CancellationToken);
                var gitResourceMementoDto = await SnapshotGitResourceMementos(gitPackageCache, context.CancellationToken);

                // Converts the exception into an error DTO that travels with the failed event.
                var knownDownloadMessageDto = KnownExecutionErrorDtoMapper.FromException(ex);

                await context.Publish(new DownloadDependenciesToOctopusCacheFailedEvent(
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    knownDownloadMessageDto,
                    packageMementoDto,
                    gitResourceMementoDto
                ));
            }
        }

        /// <summary>
        /// Produces one DTO per snapshot entry; each stored package passes through two mappers,
        /// first to the executions model and then to its DTO.
        /// </summary>
        static async Task<List<PackageMementoItemDto>> SnapshotPackageMementos(
            DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento,
            System.Threading.CancellationToken cancellationToken)
        {
            var packageSnapshot = await packageMemento.Snapshot(cancellationToken);
            return packageSnapshot
                .Select(kvp => new PackageMementoItemDto(
                    MapFromPackageIdentityToPackageIdentityDto.Map(kvp.Key),
                    MapFromExecutionsStoredPackageToStoredPackageDto.Map(
                        MapFromStoredPackageToExecutionsStoredPackage.Map(kvp.Value))))
                .ToList();
        }

        /// <summary>
        /// Same conversion as SnapshotPackageMementos, but keyed by Git resource identity instead
        /// of package identity.
        /// </summary>
        static async Task<List<GitResourceMementoItemDto>> SnapshotGitResourceMementos(
            DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento,
            System.Threading.CancellationToken cancellationToken)
        {
            var gitSnapshot = await gitResourceMemento.Snapshot(cancellationToken);
            return gitSnapshot
                .Select(kvp => new GitResourceMementoItemDto(
                    MapFromGitResourceIdentityToGitResourceIdentityDto.Map(kvp.Key),
                    MapFromExecutionsStoredPackageToStoredPackageDto.Map(
                        MapFromStoredPackageToExecutionsStoredPackage.Map(kvp.Value))))
                .ToList();
        }
    }
}
