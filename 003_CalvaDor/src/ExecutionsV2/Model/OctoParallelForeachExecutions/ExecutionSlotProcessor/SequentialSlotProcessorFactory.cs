/*
 * Provides two interchangeable slot processors, each with its own factory. The parallel processor
 * starts the action for every slot at once and awaits them together. The sequential processor
 * awaits each slot before starting the next. Both return outcomes in the same order as the input
 * slots.
 */
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;

public class SequentialSlotProcessorFactory : IExecutionSlotProcessorFactory
{
    public IExecutionSlotProcessor Create()
    {
        return new SequentialSlotProcessor();
    }
}

public class ParallelSlotProcessorFactory : IExecutionSlotProcessorFactory
{
    public IExecutionSlotProcessor Create()
    {
        return new ParallelSlotProcessor();
    }
}

public class ParallelSlotProcessor : IExecutionSlotProcessor
{
    public async Task<ExecutionOutcome[]> Process<TParallelExecutionSlot>(TParallelExecutionSlot[] executionSlots, Func<TParallelExecutionSlot, IExecutionCancellation, Task<ExecutionOutcome>> action, IExecutionCancellation executionCancellation)
    {
        // Task.WhenAll keeps results in input order, so outcome i belongs to slot i even when the
        // slots finish out of order.
        return await Task.WhenAll(executionSlots.Select(s => action(s, executionCancellation)));    
    }
}

public class SequentialSlotProcessor : IExecutionSlotProcessor
{
    public async Task<ExecutionOutcome[]> Process<TParallelExecutionSlot>(TParallelExecutionSlot[] executionSlots, Func<TParallelExecutionSlot, IExecutionCancellation, Task<ExecutionOutcome>> action, IExecutionCancellation executionCancellation)
    {
        var executionOutcomes = new List<ExecutionOutcome>();
        
        foreach (var executionSlot in executionSlots)
        {
            // Awaiting inside the loop means a slot's action starts only after the previous one
            // has finished, and an exception ends the loop before the remaining slots run.
            var executionOutcome = await action(executionSlot, executionCancellation);
            executionOutcomes.Add(executionOutcome);
        }

        return executionOutcomes.ToArray();
    }
}
