/*
 * Base for a completable dispatcher execution that waits on an interruption, identified only by a
 * Guid set at construction.
 */
using System;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public abstract class BaseWaitForInterruptionExecution : CompletableGenericExecution<DispatcherExecutionProps>
    {
        protected BaseWaitForInterruptionExecution(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
    }
}
