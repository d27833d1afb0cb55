/*
 * Waits for a child deployment by reacting to service bus events once the child is created. Start
 * and Handle both complete straight away when the release metadata says not to wait. Handle checks
 * cancellation first, then matches child events by ExternalId: a completion event records the
 * outcome and completes, and an interruption event stays Executing while sending a command to
 * create a linked interruption on the parent. A later linked-interruption-created event is matched
 * on the child server task id stored while handling the interruption.
 */
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public class EventBasedWaitForChildDeploymentExecution : BaseWaitForChildDeploymentExecution
{
    protected override async Task<ExecutionOutcome> StartInternal(DeployReleaseActionHandlerExecutionProps props, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        return props.ReleaseMetadata.ShouldWait ? ExecutionOutcome.Executing() : ExecutionOutcome.Complete();
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DeployReleaseActionHandlerExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        // Cancellation is checked before ShouldWait, so a cancelling execution fails even when it
        // would not wait.
        if (executionCancellation.IsExecutionCancelling())
            return ExecutionOutcome.Failed(KnownExecutionError.CreateCancelledError());

        if (props.ReleaseMetadata.ShouldWait is false)
            return ExecutionOutcome.Complete();

        switch (message)
        {
            case IHaveExternalServerTaskId serverTaskEvent:
                if (serverTaskEvent.ExternalId != props.ExternalId)
                    return ExecutionOutcome.Executing();

                switch (serverTaskEvent)
                {
                    case IChildDeploymentCompletedServiceBusEvent deploymentCompletedEvent:
                        return DeploymentCompleted(props, deploymentCompletedEvent);
                    case ChildDeploymentInterruptedServiceBusEvent deploymentInterruptedEvent:
                        return DeploymentInterrupted(props, deploymentInterruptedEvent);
                }
                // Matching events of any other type fall through here and leave the wait
                // Executing.
                break;

            case LinkedInterruptionForChildDeploymentCreatedServiceBusEvent linkedInterruptionCreatedMessage:
                // Compared with the id OnDeploymentInterrupted passed to SetChildServerTaskId, so
                // this event can only match after the interruption event for the same child was
                // handled.
                if (linkedInterruptionCreatedMessage.ChildServerTaskId != props.ReleaseMetadata.ChildServerTaskId)
                    return ExecutionOutcome.Executing();

                OnLinkedInterruptionForChildDeploymentCreated(props, linkedInterruptionCreatedMessage);
                break;
        }

        return ExecutionOutcome.Executing();
    }

    ExecutionOutcome DeploymentCompleted(
        DeployReleaseActionHandlerExecutionProps props,
        IChildDeploymentCompletedServiceBusEvent completedEvent)
    {
        OnDeploymentCompleted(props, completedEvent);

        return ExecutionOutcome.Complete();
    }

    ExecutionOutcome DeploymentInterrupted(
        DeployReleaseActionHandlerExecutionProps props,
        ChildDeploymentInterruptedServiceBusEvent interruptedEvent)
    {
        var createInterruptionForChild = OnDeploymentInterrupted(props, interruptedEvent);
        return ExecutionOutcome.Executing().WithMessages(createInterruptionForChild);
    }
}
