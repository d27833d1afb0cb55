/*
 * Creates the child deployment by sending a command and then waiting for the event that reports
 * how creation went. Start builds the command and returns it as an outgoing message while staying
 * Executing, or fails with the build error. Handle ignores other message types and events for
 * another ExternalId, staying Executing; a matching event completes the step, or fails it with the
 * error OnDeploymentCreation returns.
 */
using Octopus.Core.MessageContracts.ServiceBus.ChildDeployments;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

namespace CalvaDor.ExecutionsV2.Model.Executions.ChildDeployments;

public class EventBasedCreateChildDeploymentExecution :
    BaseCreateChildDeploymentExecution
{
    protected override async Task<ExecutionOutcome> StartInternal(DeployReleaseActionHandlerExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Awaiting a completed task only gives the async method an await; the work itself runs
        // synchronously.
        await Task.CompletedTask;

        var createChildDeploymentCommand = BuildCreateChildDeploymentCommand(props);

        if (createChildDeploymentCommand.HasError)
            return ExecutionOutcome.Failed(createChildDeploymentCommand.Error);

        return ExecutionOutcome.Executing().WithMessages(createChildDeploymentCommand.Value);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DeployReleaseActionHandlerExecutionProps props, NServiceBus.IMessage message, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;

        if (message is not IChildDeploymentCreationOutcomeServiceBusEvent deploymentCreationEvent)
            return ExecutionOutcome.Executing();

        if (deploymentCreationEvent.ExternalId != props.ExternalId)
            return ExecutionOutcome.Executing();

        var executionError = OnDeploymentCreation(props, deploymentCreationEvent);

        return executionError is not null
            ? ExecutionOutcome.Failed(executionError)
            : ExecutionOutcome.Complete();
    }
}
