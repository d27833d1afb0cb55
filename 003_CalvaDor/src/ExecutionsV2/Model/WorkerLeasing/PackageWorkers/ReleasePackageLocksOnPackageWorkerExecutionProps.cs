/*
 * Immutable record of the inputs the release-locks execution reads in Start: process and server
 * task ids, a task log factory, the worker leases to search, and the release strategy.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.ExecutionsV2.Model.WorkerLeasing.PackageWorkers;

public record ReleasePackageLocksOnPackageWorkerExecutionProps(
    ProcessExecutionId ProcessExecutionId,
    ServerTaskId ServerTaskId,
    ITaskLogFactory TaskLogFactory,
    IWorkerLeases PackageWorkerLeases,
    IReleasePackageLocksOnWorkerStrategy ReleasePackageLocksOnWorkerStrategy);
