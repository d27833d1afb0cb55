/*
 * Builds TaskLogState objects on demand without keeping any of them, so every successful call
 * produces new state through the TaskLogState factory methods.
 */
using System;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.ExecutionsV2;

namespace Octopus.Core.Diagnostics
{
    public class StatelessTaskLogStateProvider : ITaskLogStateProvider
    {
        /// <summary>
        /// Despite the name, nothing is looked up here.
        /// </summary>
        public TaskLogState GetOrCreateForTaskLog(CorrelationId correlationId)
        {
            return TaskLogState.CreateForTaskLog(correlationId);
        }

        /// <summary>
        /// Sensitive values are attached after creation, before the state is returned to the
        /// caller.
        /// </summary>
        public TaskLogState CreateForTaskLog(CorrelationId correlationId, string[] sensitiveValues)
        {
            var taskLogState = TaskLogState.CreateForTaskLog(correlationId);
            taskLogState.SetSensitiveValues(sensitiveValues);
            return taskLogState;
        }

        /// <summary>
        /// Always throws, because a provider that stores nothing has no existing child state to
        /// look up.
        /// </summary>
        public TaskLogState GetForChildContext(TaskLogStateId taskLogStateId)
        {
            throw new InvalidOperationException("Non-resilient pipeline should not be calling this method.");
        }

        public TaskLogState CreateForChildContext(TaskLogStateId taskLogStateId, CorrelationId correlationId, string[] sensitiveValues)
        {
            var taskLogState = TaskLogState.CreateForChildContext(taskLogStateId, correlationId);
            taskLogState.SetSensitiveValues(sensitiveValues);
            return taskLogState;
        }
    }
}
