/*
 * Props bundle that gives parallel-foreach executions a task log factory and the processor for
 * execution slots.
 */
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;

public interface IOctoParallelExecutionsProps
{
    ITaskLogFactory TaskLogFactory { get; }
    IExecutionSlotProcessor SlotProcessor { get; }
}
