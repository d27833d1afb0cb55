/*
 * Turns requests to stop a script on a tentacle into calls on a tentacle client, in two flows. For
 * a cancel side effect, the handler gets a client from the factory and calls CancelScript with the
 * mapped command context. It then publishes an attempted event carrying the returned state, exit
 * code, tentacle logs and task log lines, or a failed event when the client can't be built or any
 * step throws. For an abandoned-script event, it makes the same call but publishes nothing and
 * only writes to the logger. Both handlers open a tracing activity linked to the incoming message
 * headers.
 */
namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

using System;
using System.Threading.Tasks;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Tentacle.Client;
using NodaTime;
using NServiceBus;
using Serilog;
using TentacleScriptAbandonedEvent = CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleScriptAbandonedEvent;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class CancelScriptSideEffectHandler(
    ITentacleClientFactory tentacleClientFactory,
    IClock clock,
    ILogger logger)
    : IHandleSideEffect<CancelScriptSideEffect>, IHandleMessages<TentacleScriptAbandonedEvent>
{
    public async Task Handle(CancelScriptSideEffect message, IMessageHandlerContext context)
    {
        using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CancelScriptSideEffect");

        // The factory answers with a client, or with null plus an error text; a null client is
        // handled below without contacting the tentacle.
        var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);

        if (tentacleClient == null)
        {
            // The error text may itself be null, so a fixed fallback message keeps the failed
            // event's error populated.
            var errorDto = KnownExecutionErrorDtoMapper.FromGeneralError(error ?? "Unknown tentacle client error");
            await context.Publish(
                new ScriptCancellationFailedServiceBusEvent(
                    message.CalamariExecutionId,
                    message.ScriptExecutionId,
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    message.MachineExecutionId,
                    message.ActionExecutionId,
                    message.CalamariExecutionPhase,
                    errorDto,
                    clock.GetCurrentInstant(),
                    message.ActionId,
                    message.DeploymentTargetOnBehalfOf)
            );
            // Returning here means no cancellation is attempted and only this one failed event is
            // published for the message.
            return;
        }

        try
        {
            // Created inside the try, so an exception while building the log still ends in a
            // failed event rather than escaping the handler; its lines are read back with
            // FlushToDtos when the attempted event is built.
            var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);

            // The mapped command context identifies the script to cancel; the result carries the
            // script status and a context for the next command. No cancellation token is passed to
            // this call.
            var cancelResult = await tentacleClient.CancelScript(
                MapFromCommandContextDtoToCommandContext.Map(message.CommandContext),
                taskLog);

#pragma warning disable CS0618 // Type or member is obsolete
            // The event hands back the tentacle's ContextForNextCommand mapped to a DTO, not the
            // incoming context. The task log is flushed only after CancelScript returns, so the
            // event includes what the client wrote during the call.
            await context.Publish(
                new ScriptCancellationAttemptedServiceBusEventV2(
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
                    MapFromCommandContextToCommandContextDto.Map(cancelResult.ContextForNextCommand),
                    cancelResult.ScriptStatus.State,
                    cancelResult.ScriptStatus.ExitCode,
                    new ScriptCancellationAttemptedServiceBusEventV2.OutputResponse(
                        cancelResult.ScriptStatus.Logs,
                        taskLog.FlushToDtos())));
#pragma warning restore CS0618 // Type or member is obsolete
        }
        catch (Exception e)
        {
            // Exceptions from the log, the mapping, the cancel call or publishing the attempted
            // event all end here, so a publish failure after a successful cancel also produces a
            // failed event.
            await context.Publish(
                new ScriptCancellationFailedServiceBusEvent(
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
                    message.DeploymentTargetOnBehalfOf)
            );
        }
    }

    /// <summary>
    /// Best-effort cancel for a script reported as abandoned: no event is published on any path, so
    /// the outcome shows up only in the log.
    /// </summary>
    public async Task Handle(TentacleScriptAbandonedEvent message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle TentacleScriptAbandonedEvent");

        var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);

        if (tentacleClient == null)
        {
            // After the warning the handler returns normally, so the message counts as handled
            // even though nothing was sent to the tentacle.
            logger.Warning("Could not create tentacle client for machine: {MachineId} because {Error}", message.MachineId, error);
            return;
        }

        try
        {
            // we are ignoring the result of the call so that we don't need to wait for the script
            // to finish
            await tentacleClient.CancelScript(
                MapFromCommandContextDtoToCommandContext.Map(message.CommandContext),
                new NoOpTentacleClientTaskLog());

            // Reached only when CancelScript returned without throwing.
            logger.Verbose("Cancelled abandon script with ScriptExecutionId: {ScriptExecutionId} running as part of ProcessExecutionId: {ProcessExecutionId} on Machine: {MachineId}",
                message.ScriptExecutionId,
                message.ProcessExecutionId,
                message.MachineId);
        }
        catch (Exception e)
        {
            // Failures are swallowed at Verbose level, so the message completes normally even when
            // the tentacle cannot be reached or refuses the cancel.
            logger.Verbose(
                e,
                "Unable to cancel abandon script with ScriptExecutionId: {ScriptExecutionId} running as part of ProcessExecutionId: {ProcessExecutionId} on Machine: {MachineId}",
                message.ScriptExecutionId,
                message.ProcessExecutionId,
                message.MachineId);
        }
    }
}
