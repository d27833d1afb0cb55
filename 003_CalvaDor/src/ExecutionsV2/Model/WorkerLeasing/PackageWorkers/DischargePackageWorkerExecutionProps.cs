/*
 * Immutable record bundling a process execution id, a task log factory and a discharge strategy,
 * handed together to an execution as its inputs.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers;

public record DischargePackageWorkerExecutionProps(
    ProcessExecutionId ProcessExecutionId,
    ITaskLogFactory TaskLogFactory,
    IDischargePackageWorkerStrategy DischargePackageWorkerStrategy);
