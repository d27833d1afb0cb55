/*
 * Bundles the process execution id, step execution id and task log passed to a worker-leasing
 * execution into one immutable record.
 */
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record PackageWorkerLeasingExecutionArgs(ProcessExecutionId ProcessExecutionId, StepExecutionId StepExecutionId, ITaskLog TaskLog)
{
    /// <summary>
    /// Redeclared get-only, so a with-expression cannot replace these values.
    /// </summary>
    public ProcessExecutionId ProcessExecutionId { get; } = ProcessExecutionId;
    public StepExecutionId StepExecutionId { get; } = StepExecutionId;
    public ITaskLog TaskLog { get; } = TaskLog;
}
