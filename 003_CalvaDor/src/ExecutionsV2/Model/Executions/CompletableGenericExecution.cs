/*
 * Wraps Start and Handle so that completion is tracked in one place. Each records the outcome's
 * IsComplete flag, and once it is set, later messages get a completed outcome without reaching the
 * subclass. Subclasses implement only StartInternal and HandleInternal.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    [Obsolete("We want to avoid using CompletableGenericExecution, as it locks in the method signature. If this is not important and we really need to do this, then use IGenericExecution instead. This class is a stepping stone to get us away from using the old ReentrantExecution.")]
    public abstract class CompletableGenericExecution<TProps> : ICompletableGenericExecution<TProps>
    {
        /// <summary>
        /// Overwritten by each Start and by each Handle that reaches HandleInternal, so a Start
        /// returning an incomplete outcome sets it back to false.
        /// </summary>
        public bool IsCompleted { get; private set; }

        public async Task<ExecutionOutcome> Start(TProps props, IExecutionCancellation executionCancellation)
        {
            var outcome = await StartInternal(props, executionCancellation);
            IsCompleted = outcome.IsComplete;
            
            return outcome;
        }

        protected abstract Task<ExecutionOutcome> StartInternal(TProps props, IExecutionCancellation executionCancellation);

        public async Task<ExecutionOutcome> Handle(TProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // Answers messages that arrive after completion, such as a late reply once Start has
            // returned a complete outcome, so HandleInternal is not called again.
            if (IsCompleted)
            {
                return ExecutionOutcome.Complete();
            }

            var outcome = await HandleInternal(props, message, executionCancellation);
            IsCompleted = outcome.IsComplete;

            return outcome;
        }

        protected abstract Task<ExecutionOutcome> HandleInternal(TProps props, IMessage message, IExecutionCancellation executionCancellation);
    }
}
