/*
 * Releases the workers leased for a deployment, given its state, a task log, a leases override and
 * an execution cancellation.
 */
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

public interface IExecutionWorkerReleaser
{
    Task ReleaseWorkers(DeploymentState deploymentState, ITaskLog taskLog, IWorkerLeases workerLeasesOverride, IExecutionCancellation executionCancellation);
}
