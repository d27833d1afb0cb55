/*
 * Base for executions that start once and then progress as messages arrive, tracking completion
 * through each returned ExecutionOutcome. Start and Handle delegate to the subclass hooks and copy
 * IsComplete into IsCompleted after every call.
 */
using System.Diagnostics;
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    [DebuggerDisplay("IsCompleted: {IsCompleted}")]
    public abstract class ReentrantExecution<TProps>
    {
        public bool IsCompleted { get; private set; }

        protected abstract Task<ExecutionOutcome> StartInternal(TProps props, IExecutionCancellation executionCancellation);

        protected abstract Task<ExecutionOutcome> HandleInternal(TProps props, IMessage message, IExecutionCancellation executionCancellation);

        public async Task<ExecutionOutcome> Start(TProps props, IExecutionCancellation executionCancellation)
        {
            // Start does not consult IsCompleted, so each call runs StartInternal again.
            var returnValue = await StartInternal(props, executionCancellation);

            IsCompleted = returnValue.IsComplete;
            return returnValue;
        }

        public async Task<ExecutionOutcome> Handle(TProps props, IMessage message, IExecutionCancellation executionCancellation)
        {
            // Once complete, further messages return Complete without calling HandleInternal, so a
            // late or duplicate message cannot re-run work.
            if (IsCompleted)
            {
                return ExecutionOutcome.Complete();
            }

            var returnValue = await HandleInternal(props, message, executionCancellation);

            IsCompleted = returnValue.IsComplete;
            return returnValue;
        }
    }
}
