/*
 * Finishes a script run by calling the workspace clean-up handler in process, then publishes
 * whether completion succeeded. Handle copies the execution ids, machine id, worker arguments,
 * task log correlation id and command context into a CleanUpTentacleWorkspaceSideEffect. It awaits
 * that handler directly instead of sending a message. The published events carry an empty log list
 * because the clean-up handler has already sent its own log events.
 */
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class CompleteScriptSideEffectHandler : IHandleSideEffect<CompleteScriptSideEffect>
{
    readonly IClock clock;
    readonly CleanUpTentacleWorkspaceSideEffectHandler cleanUpTentacleWorkspace;

    public CompleteScriptSideEffectHandler(CleanUpTentacleWorkspaceSideEffectHandler cleanUpTentacleWorkspace, IClock clock)
    {
        this.clock = clock;
        this.cleanUpTentacleWorkspace = cleanUpTentacleWorkspace;
    }
    
    public async Task Handle(CompleteScriptSideEffect message, IMessageHandlerContext context)
    {
        using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CompleteScriptSideEffect");
        try
        {
            var cleanUpTentacleWorkspaceSideEffect = new CleanUpTentacleWorkspaceSideEffect(
                message.ScriptExecutionId,
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.ActionExecutionId,
                message.CalamariExecutionId,
                message.MachineId,
                message.CalamariExecutionPhase,
                message.WorkerArguments,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                message.TaskLogCorrelationId,
                message.CommandContext);
            // Exceptions from the clean-up handler reach the catch below and become a
            // completion-failed event. If no Tentacle client could be made, that handler returns
            // quietly and this method still publishes ScriptCompleted.
            await cleanUpTentacleWorkspace.Handle(cleanUpTentacleWorkspaceSideEffect, context);

            // The timestamp is read after clean-up has returned, so it marks when completion was
            // confirmed rather than when the message arrived.
            var scriptCompletedServiceBusEvent = new ScriptCompletedServiceBusEvent(
                message.ScriptExecutionId,
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.ActionExecutionId,
                message.CalamariExecutionId,
                message.CalamariExecutionPhase,
                clock.GetCurrentInstant(),
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                new List<LogEventDto>());
            await context.Publish(scriptCompletedServiceBusEvent);
        }
        catch (Exception e)
        {
            // As with artifact collection, this failed event lists CalamariExecutionId before
            // ScriptExecutionId, the reverse of the success event's order.
            var scriptCompletionFailedServiceBusEvent = new ScriptCompletionFailedServiceBusEvent(
                message.CalamariExecutionId,
                message.ScriptExecutionId,
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.ActionExecutionId,
                message.CalamariExecutionPhase,
                KnownExecutionErrorDtoMapper.FromException(e),
                clock.GetCurrentInstant(),
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                new List<LogEventDto>());
            await context.Publish(scriptCompletionFailedServiceBusEvent);
        }
    }
}
