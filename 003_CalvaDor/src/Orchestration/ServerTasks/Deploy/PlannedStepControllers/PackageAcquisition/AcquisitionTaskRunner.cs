/*
 * Acquires packages and git resources for a deployment step, and can pre-download a set of
 * dependencies into the server cache. The two constructors give two ways to get a downloader. The
 * first keeps the parts needed to build one on each call from package and git-resource mementos
 * plus a cache policy. The second takes a ready-made downloader. Both public Run overloads end in
 * the private Run, which builds an acquisition task from the plan, then acquires, registers and
 * updates the artifact in that order, filling one AcquisitionTaskData. Errors raised during
 * acquisition come back as the second item of the returned tuple rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Caching;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using Serilog;
using StoredPackage = Octopus.Core.Packages.StoredPackage;
using StagedPackage = CalvaDor.ExecutionsV2.Model.Planning.StagedPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition
{
    class AcquisitionTaskRunner
    
    {
        readonly ITaskLogFactory taskLogFactory;
        readonly ILogger logger;
        readonly IAcquisitionTaskFactory acquisitionTaskFactory;
        readonly IMachineService machineService;
        readonly IGitResourcePackageCreator gitResourcePackageCreator;
        readonly DownloadNowPackageDownloader downloadNowPackageDownloader;
        readonly IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory;
        /// <summary>
        /// Set only by the second constructor, and read only by the Run overload that takes a
        /// Planned plan.
        /// </summary>
        readonly IDeploymentPackageDownloader? packageDownloader;
        public AcquisitionTaskRunner(ITaskLogFactory taskLogFactory,
                                     IAcquisitionTaskFactory acquisitionTaskFactory,
                                     IMachineService machineService,
                                     IGitResourcePackageCreator gitResourcePackageCreator,
                                     DownloadNowPackageDownloader downloadNowPackageDownloader,
                                     DownloadNowGitResourcePackageCacher downloader,
                                     IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory,
                                     ILogger logger)
        {
            this.taskLogFactory = taskLogFactory;
            this.logger = logger;
            this.acquisitionTaskFactory = acquisitionTaskFactory;
            this.machineService = machineService;
            this.gitResourcePackageCreator = gitResourcePackageCreator;
            this.downloadNowPackageDownloader = downloadNowPackageDownloader;
            // The git-resource cacher comes in as the downloader parameter and is kept in the
            // public Downloader property, which the memento-based methods pair with the
            // git-resource memento.
            Downloader = downloader;
            this.deploymentPackageDownloaderFactory = deploymentPackageDownloaderFactory;
        }

        /// <summary>
        /// For callers that already hold a downloader: Run(CorrelationId, Planned, ...) acquires
        /// through it instead of building one from mementos.
        /// </summary>
        public AcquisitionTaskRunner(ITaskLogFactory taskLogFactory,
                                     IAcquisitionTaskFactory acquisitionTaskFactory,
                                     IMachineService machineService,
                                     IDeploymentPackageDownloader packageDownloader,
                                     IGitResourcePackageCreator gitResourcePackageCreator,
                                     ILogger logger)
        {
            this.taskLogFactory = taskLogFactory;
            this.logger = logger;
            this.acquisitionTaskFactory = acquisitionTaskFactory;
            this.machineService = machineService;
            this.gitResourcePackageCreator = gitResourcePackageCreator;
            this.packageDownloader = packageDownloader;
        }

        public DownloadNowGitResourcePackageCacher Downloader { get; private set; }

        public async Task DownloadDependenciesToCache(CorrelationId downloadPackagesToOctopusCacheCorrelationId, 
                                                      IReadOnlyCollection<DependencyIdentity> dependencyIdentities,
                                                      DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento,
                                                      DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento,
                                                      PackageCachePolicy packageCachePolicy,
                                                      CancellationToken cancellationToken)
        {
            // With no dependencies there is nothing to download, so the method returns before it
            // builds cachers, a downloader or a task log.
            if (dependencyIdentities.Count == 0)
                return;
            // Each cacher pairs a download-now downloader with its memento, and the factory
            // combines both with the cache policy into the one downloader used for every
            // dependency below.
            var packageCacher = new PackageCacherWithMemento(downloadNowPackageDownloader, packageMemento);
            var gitResourceCacher = new GitResourcePackageCacherWithMemento(Downloader, gitResourceMemento);
            var packageDownloader = deploymentPackageDownloaderFactory.CreatePackageDownloader(packageCachePolicy, packageCacher, gitResourceCacher);

            // A single task log for this correlation id is shared by all dependencies in the loop.
            var stepTaskLog = taskLogFactory.Create(downloadPackagesToOctopusCacheCorrelationId);
            foreach (var dependency in dependencyIdentities)
            {
                try
                {
                    await packageDownloader.DownloadDependency(stepTaskLog, dependency, cancellationToken);
                }
                catch (Exception e)
                {
                    // Any exception from one dependency is written to the task log at verbose
                    // level and the loop moves on, so one failed download does not stop the rest
                    // and the method does not throw for it.
                    stepTaskLog.Verbose(e.Message);
                }
            }
        }
        /// <summary>
        /// Builds a fresh downloader from the mementos and cache policy on every call, then hands
        /// off to the private Run; the plan and its correlation id are passed separately instead of
        /// as a Planned wrapper.
        /// </summary>
        public async Task<(AcquisitionTaskData Data, Exception exception)> Run(CorrelationId stepTaskLogCorrelationId,
                                                                               AcquisitionTaskPlan acquisitionTaskPlan,
                                                                               CorrelationId plannedAcquisitionTaskPlanCorrelationId,
                                                                               ExecutionsV2.MessageContracts.ServiceBus.TinyType.ModellingExecutionId modellingExecutionId,
                                                                               DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento,
                                                                               DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento,
                                                                               PackageCachePolicy packageCachePolicy,
                                                                               CancellationToken guidanceCancellationToken)
        {
            using var methodActivity =ExecutionsActivitySources.Packages.StartActivity("AcquisitionTaskRunner.Run");
            // Created before the try so that a failure while building the cachers or downloader
            // still returns this newly created data object along with the exception.
            AcquisitionTaskData data = new AcquisitionTaskData();;
            try
            {
                var packageCacher = new PackageCacherWithMemento(downloadNowPackageDownloader, packageMemento);
                var gitResourceCacher = new GitResourcePackageCacherWithMemento(Downloader, gitResourceMemento);
                var packageDownloader = deploymentPackageDownloaderFactory.CreatePackageDownloader(packageCachePolicy, packageCacher, gitResourceCacher);
                return await Run(stepTaskLogCorrelationId, acquisitionTaskPlan, plannedAcquisitionTaskPlanCorrelationId, modellingExecutionId, packageDownloader, data, guidanceCancellationToken);
            }
            catch (Exception e)
            {
                return (data, e);
            }
        }

        /// <summary>
        /// Acquires through the downloader given to the constructor.
        /// </summary>
        public Task<(AcquisitionTaskData Data, Exception exception)> Run(CorrelationId stepTaskLogCorrelationId,
                                                                         Planned<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
                                                                         ExecutionsV2.MessageContracts.ServiceBus.TinyType.ModellingExecutionId modellingExecutionId,
                                                                         CancellationToken guidanceCancellationToken)
            => Run(stepTaskLogCorrelationId, plannedAcquisitionTaskPlan.WorkItem, plannedAcquisitionTaskPlan.CorrelationId, modellingExecutionId, packageDownloader!, new AcquisitionTaskData(), guidanceCancellationToken);

        /// <summary>
        /// Shared core of both Run overloads. Two task logs are kept apart: acquisition writes to
        /// the step log and the plan log, while registration and update write only to the plan log.
        /// </summary>
        async Task<(AcquisitionTaskData Data, Exception exception)> Run(CorrelationId stepTaskLogCorrelationId,
                                                                        AcquisitionTaskPlan acquisitionTaskPlan,
                                                                        CorrelationId plannedAcquisitionTaskPlanCorrelationId,
                                                                        ExecutionsV2.MessageContracts.ServiceBus.TinyType.ModellingExecutionId modellingExecutionId,
                                                                        IDeploymentPackageDownloader packageDownloader,
                                                                        AcquisitionTaskData data,
                                                                        CancellationToken guidanceCancellationToken)
        {
            try
            {
                // The factory builds the task from the plan and gives it the chosen downloader and
                // the git-resource package creator.
                var acquisitionTask = acquisitionTaskFactory.CreateFromPlan(acquisitionTaskPlan, packageDownloader, gitResourcePackageCreator);

                // Machine is null unless the task is an AcquireMachinePackageTask; both the log
                // line and the transient-error check below allow for that.
                var machine = (acquisitionTask as AcquireMachinePackageTask)?.Machine;
                var stepTaskLog = taskLogFactory.Create(stepTaskLogCorrelationId);
                var plannedAcquisitionTaskPlanTaskLog = taskLogFactory.Create(plannedAcquisitionTaskPlanCorrelationId);

                try
                {
                    // acquiring the package can cause calamari errors to be thrown, we should make sure we handle them here.
                    var artifact = await acquisitionTask.Acquire(data.AcquiredArtifactMapPackageData, stepTaskLog, plannedAcquisitionTaskPlanTaskLog,guidanceCancellationToken);
                    // The remote path is filled in only when the artifact is a StagedPackage, and
                    // the InContextOf ids only for machine tasks; otherwise these log values are
                    // null.
                    logger.Verbose("Staged package: {DeploymentId}, {ActionIds}, {PackageId}, {Version}, {PackagePath}, {MachineId} {MachineName} ({InContextOf})",
                                   modellingExecutionId, acquisitionTaskPlan.ActionPackagesReferences.Select(p => p.ActionId),
                                   artifact.PackageId,
                                   artifact.Version,
                                   (artifact as StagedPackage)?.FullPathOnRemoteMachine,
                                   machine?.Id, machine?.Name,
                                   (acquisitionTask as AcquireMachinePackageTask)?.InContextOf.Select(c => c.Id));

                    // Registration needs the acquired artifact, so it must follow Acquire, and the
                    // update runs after registration. Each step writes to its own part of data, so
                    // a failure partway through still leaves the earlier parts filled for the
                    // caller.
                    await acquisitionTask.RegisterPackageAfterStaging(plannedAcquisitionTaskPlanTaskLog, data.PackageRegistrationData, artifact, guidanceCancellationToken);
                    await acquisitionTask.UpdateAcquiredArtifactAfterRegistration(artifact, plannedAcquisitionTaskPlanTaskLog, data.PackageArtifactSetData, guidanceCancellationToken, modellingExecutionId);
                }
                catch (Exception e)
                {
                    // A failure becomes a TransientDeploymentTargetException only when four things
                    // hold: the machine is an ExecutionsDeploymentTarget, the error counts as
                    // transient, the plan is a MachinePackageAcquisitionTaskPlan, and the machine
                    // service says the plan's connectivity policy lets the deployment skip that
                    // machine. The && chain stops early, so the machine service is asked only when
                    // the first three hold.
                    if (machine is ExecutionsDeploymentTarget target && TargetTransientErrorDetectionStrategy.IsTransient(e) && acquisitionTaskPlan is MachinePackageAcquisitionTaskPlan plan &&
                        await machineService.CanMachineBeSkippedDuringDeployment(target, plan.ConnectivityPolicy, guidanceCancellationToken))
                    {
                        throw new TransientDeploymentTargetException(target, e);
                    }

                    // Every other failure is rethrown through ExceptionDispatchInfo, which keeps
                    // the original stack trace for the outer catch.
                    ExceptionDispatchInfo.Capture(e).Throw();
                }

                return (data, null);
            }
            catch (Exception e)
            {
                // The wrapped transient exception, rethrown errors and failures from the factory
                // or task-log creation all land here. They are returned with the partly filled
                // data, so this method does not throw to its caller.
                return (data, e);
            }
        }
    }
}
