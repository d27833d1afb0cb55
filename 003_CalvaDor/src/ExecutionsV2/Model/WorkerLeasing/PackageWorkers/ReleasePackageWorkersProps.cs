/*
 * Bundles what ReleasePackageWorkersExecution needs on every Start and Handle call: the leases it
 * reads and clears, the deployment state whose acquired-artifact maps it prunes, logging and slot
 * processing, identifiers, and the two strategies handed to its child executions.
 */
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers
{
    public record ReleasePackageWorkersProps(
        IWorkerLeases PackageWorkerLeases,
        DeploymentState State,
        ITaskLogFactory TaskLogFactory,
        ServerTaskId ServerTaskId,
        ITaskLog ServerTaskLog,
        IExecutionSlotProcessor SlotProcessor,
        ProcessExecutionId ProcessExecutionId,
        IReleasePackageLocksOnWorkerStrategy ReleasePackageLocksOnPackageWorkerStrategy,
        IDischargePackageWorkerStrategy DischargePackageWorkerStrategy);
}
