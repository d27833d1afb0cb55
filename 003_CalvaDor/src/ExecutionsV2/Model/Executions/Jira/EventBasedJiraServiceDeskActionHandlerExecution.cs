/*
 * Runs the Jira Service Desk publish step through service bus messages. On start it builds the
 * publish command and attaches it to an Executing outcome, or fails if the command cannot be
 * built. Later messages decide the result: cancellation fails the execution, and a process timeout
 * fails it only when the terminate-unresponsive feature toggle is on. A completion event whose
 * JiraExecutionId matches this execution's Id is mapped to a publish result and turned into the
 * final outcome by the shared base method.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers.Jira;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.Jira;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.UnresponsiveExecutions;
using CalvaDor.Extensibility.JiraIntegration.API;

namespace CalvaDor.ExecutionsV2.Model.Executions.Jira;

public class EventBasedJiraServiceDeskActionHandlerExecution : JiraServiceDeskActionHandlerExecution
{
    public EventBasedJiraServiceDeskActionHandlerExecution(Guid id) : base(id)
    {
    }

    /// <summary>
    /// Ids come from SequentialGuidValueGenerator.Single(), unlike the service-based variant, which
    /// uses Guid.NewGuid().
    /// </summary>
    public static EventBasedJiraServiceDeskActionHandlerExecution Create()
        => new(SequentialGuidValueGenerator.Single());

    protected override async Task<ExecutionOutcome> StartInternal(DispatcherExecutionProps props, IExecutionCancellation executionCancellation)
    {
        // Nothing is awaited here; the line only satisfies the async signature, so the method
        // completes synchronously.
        await Task.CompletedTask;

        var commandResult = CreateCommand(props);
        return commandResult.HasError
            ? ExecutionOutcome.Failed(commandResult.Error)
            : ExecutionOutcome.Executing().WithMessages(commandResult.Value);
    }

    protected override async Task<ExecutionOutcome> HandleInternal(DispatcherExecutionProps props, IMessage message, IExecutionCancellation executionCancellation)
    {
        // Cancellation is checked before the message type, so a cancelling execution fails even
        // when the message is its completion event.
        if (executionCancellation.IsExecutionCancelling())
        {
            return ExecutionOutcome.Failed(KnownExecutionError.CreateCancelledError());
        }

        if (message is ProcessExecutionTimedOutServiceBusEvent timedOutServiceBusEvent)
        {
            return await Handle(timedOutServiceBusEvent, props.StepExecutionProps, executionCancellation);
        }

        // The Id check ignores completion events for other Jira executions; those fall through and
        // leave this one Executing.
        if (message is JiraServiceDeskChangeRequestActionCompletedServiceBusEvent completedEvent && completedEvent.JiraExecutionId.Value == Id)
        {
            var result = MapFromDtoToJiraDeploymentPublishResult.Map(completedEvent.JiraDeploymentPublishResult);
            return GetFinalOutcome(props, result);
        }

        // Any other message leaves the execution running unchanged.
        return ExecutionOutcome.Executing();
    }

    static async Task<ExecutionOutcome> Handle(
        ProcessExecutionTimedOutServiceBusEvent timedOutServiceBusEvent,
        CalvaDor.ExecutionsV2.Model.ExecutionProps.StepExecutionProps stepExecutionProps,
        IExecutionCancellation executionCancellation
    )
    {
        // With the toggle off, a timeout is ignored and the step keeps waiting for its completion
        // event.
        if (await stepExecutionProps.ExecutionFeatureToggles.TerminateUnresponsiveProcessExecutionsFeatureToggle.IsEnabled(executionCancellation.OperationCancellationToken))
        {
            var unresponsiveError = UnresponsiveProcessExecutionError.From(timedOutServiceBusEvent);
            return ExecutionOutcome.Failed(unresponsiveError);
        }

        return ExecutionOutcome.Executing();
    }
}
