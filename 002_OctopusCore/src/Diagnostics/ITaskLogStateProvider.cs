/*
 * Supplies task log state for task logs and their child contexts. It can get or create state by
 * correlation id, or create it explicitly with sensitive values. For child contexts it can look up
 * state by task log state id, or create it with a correlation id and sensitive values.
 */
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Diagnostics
{
    public interface ITaskLogStateProvider
    {
        TaskLogState GetOrCreateForTaskLog(CorrelationId correlationId);

        TaskLogState CreateForTaskLog(CorrelationId correlationId, string[] sensitiveValues);

        TaskLogState GetForChildContext(TaskLogStateId taskLogStateId);

        TaskLogState CreateForChildContext(TaskLogStateId taskLogStateId, CorrelationId correlationId,
            string[] sensitiveValues);
    }
}
