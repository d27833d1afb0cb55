/*
 * Holds inputs an execution reads from the wider instance: available packages and deployment
 * tools, feeds and worker pools, and timeouts for unresponsive executions. Feeds and worker pools
 * load lazily and asynchronously. Every value is fixed by the constructor and exposed only through
 * getters.
 */
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.PackageAcquisition;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public class OctopusInstanceData(
    AvailablePackages availablePackages,
    AvailableDeploymentTools availableDeploymentTools,
    AsyncLazy<IReadOnlyCollection<FeedDto>> feedArguments,
    AsyncLazy<IReadOnlyList<WorkerPool>> workerPools,
    IUnresponsiveExecutionTimeoutProvider unresponsiveExecutionTimeoutProvider)
{
    public AvailablePackages AvailablePackages { get; } = availablePackages;
    public AvailableDeploymentTools AvailableDeploymentTools { get; } = availableDeploymentTools;
    /// <summary>
    /// The stored AsyncLazy is exposed as IAsyncLazy, while WorkerPools keeps the concrete
    /// AsyncLazy type.
    /// </summary>
    public IAsyncLazy<IReadOnlyCollection<FeedDto>> Feeds { get; } = feedArguments;
    public AsyncLazy<IReadOnlyList<WorkerPool>> WorkerPools { get; } = workerPools;
    public IUnresponsiveExecutionTimeoutProvider UnresponsiveExecutionTimeouts { get; } = unresponsiveExecutionTimeoutProvider;
}
