/*
 * Identifies a parallel execution by id and correlation id, and by default accepts every message.
 */
using NServiceBus;
using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions
{
    public interface IOctoParallelExecution
    {
        string OctoParallelExecutionId { get; }
        CorrelationId OctoParallelCorrelationId { get; }
        public bool ShouldHandleMessage(IMessage message) => true;
    }
}
