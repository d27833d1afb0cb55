/*
 * Applies an asynchronous action, which takes one slot and a cancellation, to an array of
 * execution slots of any type, and returns the outcomes as an array.
 */
using System;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;

public interface IExecutionSlotProcessor
{
    Task<ExecutionOutcome[]> Process<TParallelExecutionSlot>(
        TParallelExecutionSlot[] executionSlots,
        Func<TParallelExecutionSlot, IExecutionCancellation, Task<ExecutionOutcome>> action,
        IExecutionCancellation executionCancellation);
}
