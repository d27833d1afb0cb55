/*
 * A parallel slot for machine executions that decides whether an incoming bus message belongs to
 * the machine execution it is currently running. Slots get a fresh id through Create. Routing
 * matches the message's MachineExecutionId against the id of the current work item.
 */
using System;
using NServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.OctoParallelForeachExecutions;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public class MachineExecutionParallelSlot : ParallelExecutionSlot<MachineExecutionProps, MachineExecution>
{
    public MachineExecutionParallelSlotId Id { get; private set; }

    private MachineExecutionParallelSlot(MachineExecutionParallelSlotId id)
    {
        Id = id;
    }

    public static MachineExecutionParallelSlot Create()
        => new(new MachineExecutionParallelSlotId());

    protected override bool ShouldHandleMessage(IMessage message)
    {
        if (CurrentExecution == null)
            return false;

        // A message without a non-null MachineExecutionId is accepted only if it is an executions
        // broadcast message; any other such message throws instead of being silently dropped.
        if (message is not ICanHaveMachineExecutionId { MachineExecutionId: not null } hasExecutionId)
        {
            if (message.IsExecutionsBroadcastMessage())
                return true;

            throw new InvalidOperationException("This should not happen! " +
                                                $"{message.GetType().Name} must implement {nameof(ICanHaveMachineExecutionId)} " +
                                                $"and have a {nameof(ICanHaveMachineExecutionId.MachineExecutionId)}.");
        }
        return CurrentExecution.GetWorkItemOrThrow().Id == hasExecutionId.MachineExecutionId;
    }
}
