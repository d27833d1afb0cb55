/*
 * Stages one package or other dependency onto one deployment machine by one of three routes: the
 * offline-drop acquirer for offline-drop endpoints, a download on the agent when the dependency is
 * a PackageIdentity and downloading on the target is on, or otherwise a download on the server
 * followed by a push to the agent. Acquire runs staging through a shared work coordinator under a
 * process key, so callers using the same key share one worker. While it waits, it logs a wait
 * message and arms a one-shot timer that logs when the wait runs long. The registration and
 * artifact-update methods each build a fresh AcquireMachinePackageRegistrationTask for this
 * machine and the current server task id, passing along the handlers built in the constructor.
 * Acquire can switch off downloadOnDeploymentTarget, so any later read of that flag sees the
 * corrected route.
 */
using System.Diagnostics;
using Octopus.Core;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Packages;
using Octopus.Core.Properties;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.Targets.Common;
using Octopus.Variables;
using Serilog;
using ITaskContext = Octopus.Core.Tasks.ITaskContext;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class AcquireMachinePackageTask : IAcquisitionTask
    {
        readonly MachineRequiringPackage machineRequiringPackage;
        readonly IDeploymentPackageDownloader deploymentPackageDownloader;
        readonly IDownloadPackageOnAgent downloadPackageOnAgent;
        readonly IDownloadPackageAndPushToAgent downloadPackageAndPushToAgent;
        readonly bool calamariOnDeploymentTarget;
        readonly DeltaCompressionOptions deltaCompressionOptions;
        readonly PackageCacheOptions packageCacheOptions;
        readonly ICollection<ActionPackageReferenceName> actionPackageReferences;
        readonly PackageAcquisitionContext packageAcquisitionContext;
        readonly ITaskContext taskContext;
        readonly ILogger logger;
        /// <summary>
        /// Not readonly because Acquire clears it when Calamari is not on the target.
        /// </summary>
        bool downloadOnDeploymentTarget;
        readonly ISingleWorkerDoesWorkCoordinator<IVersionedPackage> workCoordinator;
        /// <summary>
        /// Delay, in minutes, before a still-running wait is reported in the server log.
        /// </summary>
        readonly int longRunningPackageAcquisitionMinutes;
        readonly IDependencyAcquisitionDetailsProvider dependencyAcquisitionDetailsProvider;
        readonly PackageAcquisitionExecutionHandlers packageAcquisitionHandlers;
        readonly IOfflineDropMachinePackageAcquirer offlineDropMachinePackageAcquirer;

        public AcquireMachinePackageTask(
            DependencyIdentity dependencyIdentity,
            MachineRequiringPackage machineRequiringPackage,
            IDeploymentPackageDownloader deploymentPackageDownloader,
            bool downloadOnDeploymentTarget,
            bool calamariOnDeploymentTarget,
            DeltaCompressionOptions deltaCompressionOptions,
            PackageCacheOptions packageCacheOptions,
            ICollection<ActionPackageReferenceName> actionPackageReferences,
            PackageAcquisitionContext packageAcquisitionContext,
            IDownloadPackageOnAgent downloadPackageOnAgent,
            IDownloadPackageAndPushToAgent downloadPackageAndPushToAgent,
            ActionDispatch.IAdHocActionDispatcher adHocActionDispatcher,
            ITaskContext taskContext,
            ILogger logger,
            ISingleWorkerDoesWorkCoordinator<IVersionedPackage> workCoordinator,
            IOfflineDropMachinePackageAcquirer offlineDropMachinePackageAcquirer,
            Core.Authentication.IOidcTokenGenerator oidcTokenGenerator,
            Core.Authentication.IFeedOidcContextProvider feedOidcContextProvider)
        {
            this.DependencyIdentity = dependencyIdentity;
            this.machineRequiringPackage = machineRequiringPackage;
            this.deploymentPackageDownloader = deploymentPackageDownloader;
            this.downloadPackageOnAgent = downloadPackageOnAgent;
            this.downloadPackageAndPushToAgent = downloadPackageAndPushToAgent;
            this.downloadOnDeploymentTarget = downloadOnDeploymentTarget;
            this.calamariOnDeploymentTarget = calamariOnDeploymentTarget;
            this.deltaCompressionOptions = deltaCompressionOptions;
            this.packageCacheOptions = packageCacheOptions;
            this.actionPackageReferences = actionPackageReferences;
            this.packageAcquisitionContext = packageAcquisitionContext;
            this.taskContext = taskContext;
            this.logger = logger;
            this.workCoordinator = workCoordinator;
            this.offlineDropMachinePackageAcquirer = offlineDropMachinePackageAcquirer;

            // Read once per task from the environment, falling back to 10, and used as the timer's
            // due time in Acquire.
            longRunningPackageAcquisitionMinutes = EnvironmentVariables.TryGetOrDefault("OCTOPUS__ThreadCoordinatorPackageStaging__LongRunningTaskMinutes", 10);
            // Chosen per dependency identity; it supplies the coordinator process key and the
            // additional variables used when artifacts are updated.
            dependencyAcquisitionDetailsProvider = new DependencyAcquisitionDetailsProviderFactory(deploymentPackageDownloader)
                .GetProvider(dependencyIdentity);
            // Built once for the destination machine and shared by staging (the on-agent and push
            // routes) and by every registration call.
            packageAcquisitionHandlers = new PackageAcquisitionExecutionHandlers(machineRequiringPackage.DestinationMachine, adHocActionDispatcher, oidcTokenGenerator, feedOidcContextProvider);
        }

        public DependencyIdentity DependencyIdentity { get; }

        public ExecutionsMachine Machine => machineRequiringPackage.DestinationMachine;

        public IEnumerable<ExecutionsDeploymentTarget> InContextOf => machineRequiringPackage.InContextOf;

        (string key, bool timerTriggered, Timer? timer, Guid packageAcquisitionWaitingIdentifier) CreateWorkCoordinatingState(string? keySuffix = null)
        {
            // The key joins the provider's process key, which depends on the machine and the
            // current download route, with an optional suffix; a null suffix appends nothing. The
            // other values start as "not triggered", "no timer" and a new Guid that ties this
            // caller's two log entries together.
            var key = dependencyAcquisitionDetailsProvider.GetProcessKey(
                machineRequiringPackage,
                downloadOnDeploymentTarget) + (keySuffix ?? string.Empty);

            var timerTriggered = false;
            Timer? timer = null;
            var packageAcquisitionWaitingIdentifier = Guid.NewGuid();

            return (key, timerTriggered, timer, packageAcquisitionWaitingIdentifier);
        }

        public async Task<IVersionedPackage> Acquire(
            List<AcquiredArtifactMapPackageData> acquiredArtifactMapPackageData,
            ITaskLog stepTaskLog,
            ITaskLog deploymentTargetTaskLog,
            CancellationToken cancellationToken)
        {
            // The activity is disposed when Acquire returns or throws, so it spans the whole wait
            // and staging.
            using var acquirePackageActivity = ExecutionsActivitySources.Packages.StartActivity("AcquireMachinePackageTask.Acquire", ActivityKind.Internal);

            // Without Calamari on the target, downloading on the target is not possible, so the
            // route is forced to a server transfer before the coordinator key is built; the key
            // depends on this flag.
            if (!calamariOnDeploymentTarget)
            {
                // Offline-drop endpoints only get a verbose note here; StagePackage still sends
                // them to the offline-drop acquirer.
                if (Machine.Endpoint is ExecutionsOfflineDropEndpoint)
                    deploymentTargetTaskLog.Verbose("Raw scripting of package acquisition is not supported for offline-drop endpoints");

                if (downloadOnDeploymentTarget)
                {
                    deploymentTargetTaskLog.Info($"Package {DependencyIdentity} was selected to download on the deployment target " +
                                                 "but this is not possible with raw scripting so it will be transferred from the server");
                    downloadOnDeploymentTarget = false;
                }
            }

            // These locals are captured by the lambdas below, which assign timer and
            // timerTriggered; the finally block and the completion log read them afterwards.
            var (key, timerTriggered, timer, packageAcquisitionWaitingIdentifier) = CreateWorkCoordinatingState();

            try
            {
                // StagePackage is the work for this key. The logAction messages describe waiting
                // for another deployment to finish acquiring under the same key.
                var package = await workCoordinator.DoWork(
                    key,
                    workerTask: async ct => await StagePackage(stepTaskLog, deploymentTargetTaskLog, ct),
                    logAction: () =>
                    {
                        // With period InfiniteTimeSpan the timer fires at most once, e.g. a single
                        // log entry after 10 minutes with the default setting.
                        timer = new Timer(
                            callback: _ =>
                            {
                                timerTriggered = true;
                                logger.Information("Waiting for another deployment to acquire a package for key {PackageAcquisitionKey} with identifier {PackageAcquisitionIdentifier} exceeded {LongRunningPackageAcquisitionMinutes} minutes",
                                    key,
                                    packageAcquisitionWaitingIdentifier,
                                    longRunningPackageAcquisitionMinutes);
                            },
                            state: null,
                            dueTime: TimeSpan.FromMinutes(longRunningPackageAcquisitionMinutes),
                            period: Timeout.InfiniteTimeSpan);

                        deploymentTargetTaskLog.Info(GetWaitMessage());
                    }, cancellationToken: cancellationToken);

                // The completion entry is written only when the long-wait entry was logged, so the
                // two pair up by key and identifier.
                if (timerTriggered)
                {
                    logger.Information("Finished waiting for another deployment to acquire a package for key {PackageAcquisitionKey} with identifier {PackageAcquisitionIdentifier}",
                        key,
                        packageAcquisitionWaitingIdentifier);
                }

                return package;
            }
            finally
            {
                // The timer stays null when logAction never ran; disposing it stops a callback
                // that has not fired yet.
                if (timer is not null)
                    await timer.DisposeAsync();
            }
        }

        /// <summary>
        /// Offline-drop endpoints always report the dependency itself. A package downloaded on the
        /// target reports none, and every other case reports the dependency. The flag checked here
        /// may already have been cleared by Acquire.
        /// </summary>
        public DependencyIdentity? DetermineDependencyRequiredByPackageAcquisitionTask()
        {
            if (Machine.Endpoint is ExecutionsOfflineDropEndpoint) return DependencyIdentity;

            if (DependencyIdentity is PackageIdentity && downloadOnDeploymentTarget) return null;

            return DependencyIdentity;
        }

        public async Task RegisterPackageAfterStagingFrozen(
            ITaskLog deploymentTargetTaskLog,
            AcquiredArtifactMap acquiredArtifactMap,
            IVersionedPackage versionedPackage,
            CancellationToken cancellationToken)
        {
            // A new registration task is created per call, bound to this machine and the current
            // server task id, with the Calamari flag and shared handlers passed through.
            var registrationTask = new AcquireMachinePackageRegistrationTask(Machine, taskContext.TaskId.ToServerTaskId());
            await registrationTask.RegisterPackageAfterStagingFrozen(
                deploymentTargetTaskLog,
                acquiredArtifactMap,
                versionedPackage,
                calamariOnDeploymentTarget,
                packageAcquisitionHandlers,
                cancellationToken);
        }

        public async Task RegisterPackageAfterStaging(ITaskLog deploymentTargetTaskLog, List<PackageRegistrationData> packageRegistrationData, IVersionedPackage versionedPackage, CancellationToken cancellationToken)
        {
            // Same set-up as the frozen variant, but it takes the registration data list instead
            // of an AcquiredArtifactMap.
            var registrationTask = new AcquireMachinePackageRegistrationTask(Machine, taskContext.TaskId.ToServerTaskId());
            await registrationTask.RegisterPackageAfterStaging(
                deploymentTargetTaskLog,
                packageRegistrationData,
                versionedPackage,
                calamariOnDeploymentTarget,
                packageAcquisitionHandlers,
                cancellationToken);
        }

        public async Task UpdateAcquiredArtifactAfterRegistrationFrozen(
            IVersionedPackage versionedPackage,
            ITaskLog deploymentTargetTaskLog,
            AcquiredArtifactMap acquiredArtifactMap,
            CancellationToken cancellationToken,
            ModellingExecutionId? executionId = null)
        {
            var registrationTask = new AcquireMachinePackageRegistrationTask(Machine, taskContext.TaskId.ToServerTaskId());
            // Additional variables come from the dependency's provider and are recorded with the
            // action package references and the ids of every deployment target this machine is
            // acquiring for.
            var additionalVariables = await dependencyAcquisitionDetailsProvider.GetAdditionalVariables(deploymentTargetTaskLog, cancellationToken);
            registrationTask.UpdateAcquiredArtifactAfterRegistrationFrozen(
                versionedPackage,
                acquiredArtifactMap,
                additionalVariables,
                actionPackageReferences,
                machineRequiringPackage.InContextOf.Select(t => t.Id.ToExecutionDeploymentTargetId()),
                logger,
                executionId);
        }

        public async Task UpdateAcquiredArtifactAfterRegistration(
            IVersionedPackage versionedPackage,
            ITaskLog deploymentTargetTaskLog,
            List<PackageArtifactSetData> packageArtifactSetData,
            CancellationToken cancellationToken,
            ModellingExecutionId? executionId = null)
        {
            var registrationTask = new AcquireMachinePackageRegistrationTask(Machine, taskContext.TaskId.ToServerTaskId());
            // Mirrors the frozen variant but writes into the artifact-set data list instead of an
            // AcquiredArtifactMap.
            var additionalVariables = await dependencyAcquisitionDetailsProvider.GetAdditionalVariables(deploymentTargetTaskLog, cancellationToken);
            registrationTask.UpdateAcquiredArtifactAfterRegistration(
                versionedPackage,
                packageArtifactSetData,
                additionalVariables,
                actionPackageReferences,
                machineRequiringPackage.InContextOf.Select(t => t.Id.ToExecutionDeploymentTargetId()),
                logger,
                executionId);
        }

        /// <summary>
        /// Runs inside the coordinator worker. The offline-drop check comes first, so offline
        /// endpoints never take the agent routes even if downloadOnDeploymentTarget is set.
        /// </summary>
        async Task<IVersionedPackage> StagePackage(
            ITaskLog stepTaskLog,
            ITaskLog deploymentTargetTaskLog,
            CancellationToken cancellationToken)
        {
            if (Machine.Endpoint is ExecutionsOfflineDropEndpoint)
            {
                var versionedPackage = await offlineDropMachinePackageAcquirer.Acquire(
                    Machine,
                    deploymentTargetTaskLog,
                    DependencyIdentity,
                    deploymentPackageDownloader,
                    packageAcquisitionContext,
                    cancellationToken);
                return versionedPackage;
            }

            // Only a PackageIdentity can be downloaded on the agent; other dependency kinds fall
            // through to the push route.
            if (DependencyIdentity is PackageIdentity packageIdentity && downloadOnDeploymentTarget)
            {
                // The agent download uses the downloader's own cache policy rather than
                // packageCacheOptions.
                return await downloadPackageOnAgent.Execute(
                    packageIdentity,
                    deploymentPackageDownloader,
                    deploymentPackageDownloader.PackageCachePolicy,
                    packageAcquisitionHandlers,
                    deploymentTargetTaskLog,
                    cancellationToken);
            }

            // The push route is the only one that uses delta compression, the cache options and
            // the step log.
            return await downloadPackageAndPushToAgent.Execute(
                DependencyIdentity,
                deploymentPackageDownloader,
                deltaCompressionOptions,
                packageCacheOptions,
                packageAcquisitionHandlers,
                stepTaskLog,
                deploymentTargetTaskLog,
                cancellationToken);
        }

        string GetWaitMessage()
        {
            // With the flag on, the message reads "currently downloading package X on M."; with it
            // off, "currently uploading package X to M.".
            var downloadingOrUploading = downloadOnDeploymentTarget ? "downloading" : "uploading";
            var onOrTo = downloadOnDeploymentTarget ? "on" : "to";
            return $"Another deployment is currently {downloadingOrUploading} package {DependencyIdentity} {onOrTo} {machineRequiringPackage.DestinationMachine.Name}.";
        }

        /// <summary>
        /// Delegate for creating tasks from per-deployment arguments; the service dependencies the
        /// constructor takes are not part of it.
        /// </summary>
        public delegate AcquireMachinePackageTask Factory(
            DependencyIdentity dependencyIdentity,
            MachineRequiringPackage machineRequiringPackage,
            DeploymentConnectivityPolicy connectivityPolicy,
            IDeploymentPackageDownloader deploymentPackageDownloader,
            bool downloadOnDeploymentTarget,
            bool calamariOnDeploymentTarget,
            DeltaCompressionOptions deltaCompressionOptions,
            PackageCacheOptions packageCacheOptions,
            ICollection<ActionPackageReferenceName> actionPackageReferences,
            PackageAcquisitionContext packageAcquisitionContext);
    }
}
