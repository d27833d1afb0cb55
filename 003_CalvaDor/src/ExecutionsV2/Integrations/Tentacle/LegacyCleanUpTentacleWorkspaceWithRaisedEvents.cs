/*
 * Completes a script by cleaning up its Tentacle workspace in-process and then announcing the
 * script's completion. The incoming CompleteScriptSideEffect is copied field by field into a
 * CleanUpTentacleWorkspaceSideEffect and passed straight to the injected CleanUpTentacleWorkspace
 * handler with the same message context, rather than being sent over the bus.
 * ScriptCompletedServiceBusEvent is published only after that call returns. An exception from the
 * clean-up or from publishing yields a ScriptCompletionFailedServiceBusEvent instead.
 */
using System;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class LegacyCleanUpTentacleWorkspaceWithRaisedEvents : IHandleSideEffect<CompleteScriptSideEffect>
{
    /// <summary>
    /// A concrete handler injected directly and called from Handle, not dispatched as a message.
    /// </summary>
    readonly CleanUpTentacleWorkspace cleanUpTentacleWorkspace;
    readonly IClock clock;

    public LegacyCleanUpTentacleWorkspaceWithRaisedEvents(CleanUpTentacleWorkspace cleanUpTentacleWorkspace, IClock clock)
    {
        this.clock = clock;
        this.cleanUpTentacleWorkspace = cleanUpTentacleWorkspace;
    }

    public async Task Handle(CompleteScriptSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CompleteScriptSideEffect");
        
        try
        {
            // Sharing the context means anything the clean-up handler publishes or sends goes
            // through this message's context.
            await cleanUpTentacleWorkspace.Handle(new CleanUpTentacleWorkspaceSideEffect(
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
                    message.CommandContext),
                context);

            // The last argument is a default-constructed instance of whatever type this
            // constructor expects.
            var completedEvent = new ScriptCompletedServiceBusEvent(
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
                new());

            await context.Publish(completedEvent);
        }
        catch (Exception e)
        {
            // The parameter order differs from the success event because CalamariExecutionId comes
            // first here, so any change to the fields must follow each constructor's own
            // signature. The exception is turned into an error DTO by
            // KnownExecutionErrorDtoMapper.
            var completionFailedEvent = new ScriptCompletionFailedServiceBusEvent(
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
                new());

            await context.Publish(completionFailedEvent);
        }
    }
}
