/*
 * A parallel slot for step executions that decides which bus messages belong to the step it is
 * currently running. Create gives each slot a new StepsExecutionParallelSlotId.
 * ParallelExecutionSlot calls ShouldHandleMessage before passing a message on to the current step.
 */
using System;
using NServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;

namespace CalvaDor.ExecutionsV2.Model.Executions
{
    public class StepsExecutionParallelSlot : ParallelExecutionSlot<StepExecutionProps, StepExecutionBase>
    {
        public StepsExecutionParallelSlotId Id { get; private set; }

        private StepsExecutionParallelSlot(StepsExecutionParallelSlotId id)
        {
            Id = id;
        }
        public static StepsExecutionParallelSlot Create()
        {
            return new StepsExecutionParallelSlot(new());
        }

        protected override bool ShouldHandleMessage(IMessage message)
        {
            // An idle slot handles no message.
            if (CurrentExecution is null)
            {
                return false;
            }

            // A message without a step execution id is accepted only if it is an executions
            // broadcast message. Any other such type throws, which flags a message contract that
            // lacks the interface.
            if (message is not IHaveStepExecutionId stepExecutionIdContainer)
            {
                if (message.IsExecutionsBroadcastMessage())
                {
                    return true;
                }

                throw new InvalidOperationException($"This should not happen! {message.GetType().Name} must implement {nameof(IHaveStepExecutionId)}.");
            }

            // Matches on step execution id, so each step sees only the messages addressed to it.
            return CurrentExecution.GetWorkItemOrThrow().Id == stepExecutionIdContainer.StepExecutionId;
        }
    }
}
