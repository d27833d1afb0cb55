/*
 * Declares two asynchronous operations on a single package, each returning an ExecutionOutcome.
 * One sends a planned acquisition task plan, and the other downloads a set of dependencies into
 * the cache under a PackageCachePolicy.
 */
using Octopus.Core.Packages;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Duplicated;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.MessageContracts.Diagnostics;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;

public interface ISinglePackageAcquisitionStrategy
{
    /// <summary>
    /// The work is identified by a PackageAcquisitionSinglePackageExecutionId. It takes transient
    /// and guidance props, with the plan wrapped in PlannedV2.
    /// </summary>
    Task<ExecutionOutcome> SendPackage(
        PackageAcquisitionSinglePackageTransientAndGuidanceProps props,
        IExecutionCancellation executionCancellation,
        PlannedV2<Steps.Acquire.AcquisitionTaskPlan> plannedAcquisitionTaskPlan,
        PackageAcquisitionSinglePackageExecutionId packageAcquisitionSinglePackageExecutionId);

    /// <summary>
    /// This takes separate mementos for package identities and git resource identities, both
    /// mapping to StoredPackage, and a read-only collection of DependencyIdentity values. Both a
    /// task log factory and a Serilog ILogger are supplied.
    /// </summary>
    Task<ExecutionOutcome> DownloadDependenciesToOctopusCache(
        PackageCachePolicy packageCachePolicy,
        ITaskLogFactory taskLogFactory,
        ILogger logger,
        ProcessExecutionId processExecutionId,
        StepExecutionId stepExecutionId,
        CorrelationId correlationId,
        ModellingExecutionId modellingExecutionId,
        DeploymentPackageDownloader.Memento<PackageIdentity, StoredPackage> packageMemento,
        DeploymentPackageDownloader.Memento<GitResourceIdentity, StoredPackage> gitResourceMemento,
        IReadOnlyCollection<DependencyIdentity> dependencyIdentities,
        IExecutionCancellation executionCancellation);
}
