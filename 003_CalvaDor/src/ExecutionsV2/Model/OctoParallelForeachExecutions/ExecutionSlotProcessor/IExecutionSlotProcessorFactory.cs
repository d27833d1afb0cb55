/*
 * Creates a new execution slot processor, taking no arguments.
 */
namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions.ExecutionSlotProcessor;

public interface IExecutionSlotProcessorFactory
{
    IExecutionSlotProcessor Create();
}
