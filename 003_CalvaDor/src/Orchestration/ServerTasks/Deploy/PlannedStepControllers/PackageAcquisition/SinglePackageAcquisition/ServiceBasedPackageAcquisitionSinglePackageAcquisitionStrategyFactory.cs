/*
 * Acquires packages and Git resources on the server by running AcquisitionTaskRunner inside a unit
 * of work. The factory holds one IUnitOfWorkExecutor and hands it to each strategy it creates.
 * Each strategy method asks the executor to run a lambda that receives the downloaders and
 * services the runner needs. The lambda builds a runner from them and runs it under the
 * execution's operation cancellation token. DownloadDependenciesToOctopusCache fills the cache for
 * a set of dependencies. SendPackage runs one planned acquisition task and records its result in
 * the execution plan before returning Complete or Failed.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Caching;
using static Octopus.Core.Packages.DeploymentPackageDownloader;
using CalvaDor.ExecutionsV2.Integrations.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using Serilog;
using StoredPackage = Octopus.Core.Packages.StoredPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;

public class ServiceBasedPackageAcquisitionSinglePackageAcquisitionStrategyFactory : IPackageAcquisitionSinglePackageAcquisitionStrategyFactory
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedPackageAcquisitionSinglePackageAcquisitionStrategyFactory(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// Every strategy created shares the factory's executor and holds no other state.
    /// </summary>
    public ISinglePackageAcquisitionStrategy Create()
    {
        return new ServiceBasedSinglePackageAcquisitionStrategy(unitOfWorkExecutor);
    }
}

public class ServiceBasedSinglePackageAcquisitionStrategy : ISinglePackageAcquisitionStrategy
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public ServiceBasedSinglePackageAcquisitionStrategy(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// Runs the runner over all the given dependency identities in one unit of work; unlike
    /// SendPackage, it writes nothing into an execution plan.
    /// </summary>
    public async Task<ExecutionOutcome> DownloadDependenciesToOctopusCache(
        PackageCachePolicy packageCachePolicy,
        ITaskLogFactory taskLogFactory,
        ILogger logger,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        CorrelationId correlationId,
        ModellingExecutionId modellingExecutionId,
        Memento<PackageIdentity, StoredPackage> packageMemento,
        Memento<GitResourceIdentity, StoredPackage> gitResourceMemento,
        IReadOnlyCollection<DependencyIdentity> dependencyIdentities,
        IExecutionCancellation executionCancellation)
    {
        // The executor supplies the lambda's parameters. The lambda's own token is discarded; the
        // runner instead gets the OperationCancellationToken that is also passed to Execute.
        await unitOfWorkExecutor.Execute(
            async (IAcquisitionTaskFactory acquisitionTaskFactory, IMachineService machineService, IGitResourcePackageCreator gitResourcePackageCreator, DownloadNowPackageDownloader downloadNowPackageDownloader, DownloadNowGitResourcePackageCacher downloader, IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory, CancellationToken _) =>
            {
                // A fresh runner is built for each call from the executor-supplied services, so
                // nothing from one unit of work is reused in the next.
                var runner =
                    new AcquisitionTaskRunner(
                        taskLogFactory,
                        acquisitionTaskFactory,
                        machineService,
                        gitResourcePackageCreator,
                        downloadNowPackageDownloader,
                        downloader,
                        deploymentPackageDownloaderFactory,
                        logger
                    );

                await runner.DownloadDependenciesToCache(
                    correlationId,
                    dependencyIdentities,
                    packageMemento,
                    gitResourceMemento,
                    packageCachePolicy,
                    executionCancellation.OperationCancellationToken
                );
            },
            executionCancellation.OperationCancellationToken,
            "DownloadDependenciesToOctopusCache");
        // Complete is returned whenever Execute returns; this method builds no Failed outcome of
        // its own.
        return ExecutionOutcome.Complete();
    }

    public async Task<ExecutionOutcome> SendPackage(
        PackageAcquisitionSinglePackageTransientAndGuidanceProps props,
        IExecutionCancellation executionCancellation,
        PlannedV2<AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        PackageAcquisitionSinglePackageExecutionId packageAcquisitionSinglePackageExecutionId
    )
    {
        // The tracing span covers the whole unit of work and ends when SendPackage returns.
        using var span = Core.ExecutionsV2.OpenTelemetry.ExecutionsActivitySources.Packages.StartActivity("ServiceBasedSinglePackageAcquisitionStrategy.SendPackage");
        // The lambda's outcome is returned through Execute and becomes this method's result. As
        // above, the lambda's own token is discarded in favour of OperationCancellationToken.
        return await unitOfWorkExecutor.Execute(
            async (IAcquisitionTaskFactory acquisitionTaskFactory, IMachineService machineService, IGitResourcePackageCreator gitResourcePackageCreator, DownloadNowPackageDownloader downloadNowPackageDownloader, DownloadNowGitResourcePackageCacher downloader, IDeploymentPackageDownloaderFactory deploymentPackageDownloaderFactory, CancellationToken _) =>
            {
                // ForcePackageDownload on the execution bypasses the cache; otherwise the runner
                // may use cached copies.
                var cachePolicy = props.ExecutionPlan.Execution.ForcePackageDownload ? PackageCachePolicy.BypassCache : PackageCachePolicy.UseCache;
                var runner =
                    new AcquisitionTaskRunner(
                        props.TaskLogFactory,
                        acquisitionTaskFactory,
                        machineService,
                        gitResourcePackageCreator,
                        downloadNowPackageDownloader,
                        downloader,
                        deploymentPackageDownloaderFactory,
                        props.Logger
                    );

                // Run returns the task data together with an exception slot, so the data below is
                // applied whether or not the acquisition failed.
                var (acquisitionTaskData, exception) = await runner.Run(
                    props.Step.LogContext.CorrelationId,
                    plannedAcquisitionTaskPlan.WorkItem,
                    plannedAcquisitionTaskPlan.CorrelationId,
                    props.ExecutionPlan.ModellingExecutionId,
                    props.PackageMemento,
                    props.GitResourceMemento,
                    cachePolicy,
                    executionCancellation.OperationCancellationToken
                );

                // This is the same routing as in PackageAcquisitionSinglePackageExecution: a
                // PackageIdentity goes to AcquiredPackages and anything else goes to
                // AcquiredGitResources.
                var acquiredArtifactMap = plannedAcquisitionTaskPlan.WorkItem.DependencyIdentity is PackageIdentity
                    ? (AcquiredArtifactMap)props.ExecutionPlan.State.AcquiredPackages
                    : props.ExecutionPlan.State.AcquiredGitResources;

                acquiredArtifactMap.ApplyAcquisitionTaskData(acquisitionTaskData, props.Logger);

                // A non-null exception becomes Failed via KnownExecutionError.Create; by then the
                // artifact map already holds the task data.
                return exception != null ? ExecutionOutcome.Failed(KnownExecutionError.Create(exception)) : ExecutionOutcome.Complete();
            },
            executionCancellation.OperationCancellationToken,
            "SendPackage");
    }
}
