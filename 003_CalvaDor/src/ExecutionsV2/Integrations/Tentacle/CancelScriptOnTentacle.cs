/*
 * Asks a remote agent to cancel a running script, using two NServiceBus handlers that share one
 * tentacle client factory. For a CancelScriptSideEffect, the handler builds a client for the
 * message's machine and worker arguments and calls CancelScript with the mapped command context.
 * It then reports the outcome by publishing either an attempted event or a failed event, so a
 * failure to build the client or to cancel arrives downstream as a message. For a
 * TentacleScriptAbandonedEvent, the same cancel call is made with a no-op log, and the result is
 * only written to the logger. Each handler first opens a tracing activity linked to the incoming
 * message headers.
 */
using System;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.Machines;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class CancelScriptOnTentacle : IHandleSideEffect<CancelScriptSideEffect>,
        IHandleMessages<TentacleScriptAbandonedEvent>
    {
        /// <summary>
        /// Returns a pair; a null client signals that no client could be built, and the second item
        /// may then hold the reason.
        /// </summary>
        private readonly ITentacleClientFactory tentacleClientFactory;
        /// <summary>
        /// Source of the timestamp placed on each published event.
        /// </summary>
        private readonly IClock clock;
        /// <summary>
        /// Only the abandoned-script handler uses this, because it logs its outcome instead of
        /// publishing one.
        /// </summary>
        private readonly ILogger logger;

        public CancelScriptOnTentacle(ITentacleClientFactory tentacleClientFactory, IClock clock, ILogger logger)
        {
            this.tentacleClientFactory = tentacleClientFactory;
            this.clock = clock;
            this.logger = logger;
        }

        public async Task Handle(CancelScriptSideEffect message, IMessageHandlerContext context)
        {
            // The using declaration keeps the activity open until the method returns, so client
            // creation, the cancel call and the publish all fall inside this span.
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CancelScriptSideEffect");

            // This call sits outside the try block, so an exception thrown while creating the
            // client leaves the handler instead of becoming a failed event; the expected failure
            // signal is a null client.
            var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);
            if (tentacleClient == null)
            {
                // A null error text is replaced with a fixed message, so the failure event still
                // carries a reason.
                var knownErrorDto = KnownExecutionErrorDtoMapper.FromGeneralError(error ?? "Unknown tentacle client error");

                // The argument order here starts with CalamariExecutionId, while the attempted
                // event below starts with ScriptExecutionId; keep each call in the order its own
                // constructor expects.
                await context.Publish(new ScriptCancellationFailedServiceBusEvent(
                    message.CalamariExecutionId,
                    message.ScriptExecutionId,
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    message.MachineExecutionId,
                    message.ActionExecutionId,
                    message.CalamariExecutionPhase,
                    knownErrorDto,
                    clock.GetCurrentInstant(),
                    message.ActionId,
                    message.DeploymentTargetOnBehalfOf));

                return;
            }

            try
            {
                // This is created inside the try, so a failure here is also reported as a failed
                // event; it buffers log lines the client writes during the cancel.
                var remoteLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);

                // The returned state holds the script status after the cancel request and the
                // command context that the next call to the agent must use.
                var state = await tentacleClient.CancelScript(MapFromCommandContextDtoToCommandContext.Map(message.CommandContext), remoteLog);

                // FlushToDtos runs only after CancelScript returns, so the event carries every
                // buffered line together with the script's own log lines, its state, its exit code
                // and the mapped next-command context.
                await context.Publish(new ScriptCancellationAttemptedServiceBusEventV2(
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
                    MapFromCommandContextToCommandContextDto.Map(state.ContextForNextCommand),
                    state.ScriptStatus.State,
                    state.ScriptStatus.ExitCode,
                    new ScriptCancellationAttemptedServiceBusEventV2.OutputResponse(state.ScriptStatus.Logs, remoteLog.FlushToDtos())));
            }
            catch (Exception ex)
            {
                // An exception from mapping, cancelling, flushing or publishing the attempted
                // event ends here and is reported with error details mapped from that exception.
                await context.Publish(new ScriptCancellationFailedServiceBusEvent(
                    message.CalamariExecutionId,
                    message.ScriptExecutionId,
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    message.MachineExecutionId,
                    message.ActionExecutionId,
                    message.CalamariExecutionPhase,
                    KnownExecutionErrorDtoMapper.FromException(ex),
                    clock.GetCurrentInstant(),
                    message.ActionId,
                    message.DeploymentTargetOnBehalfOf));
            }
        }

        /// <summary>
        /// This is a best-effort cancel: every outcome is only logged, so no event is published for
        /// a consumer to wait on.
        /// </summary>
        public async Task Handle(TentacleScriptAbandonedEvent message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle TentacleScriptAbandonedEvent");

            var (tentacleClient, error) =
                await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);

            if (tentacleClient == null)
            {
                // The handler returns without throwing, so a client that cannot be built does not
                // fail the message.
                logger.Warning("Could not create tentacle client for machine: {MachineId} because {Error}", message.MachineId, error);
                return;
            }

            try
            {
                // The no-op task log means no remote log lines are collected for this cancel.
                await tentacleClient.CancelScript(MapFromCommandContextDtoToCommandContext.Map(message.CommandContext),
                    new NoOpTentacleClientTaskLog());

                logger.Verbose("Cancelled abandon script with ScriptExecutionId: {ScriptExecutionId} running as part of ProcessExecutionId: {ProcessExecutionId} on Machine: {MachineId}", message.ScriptExecutionId, message.ProcessExecutionId, message.MachineId);
            }
            catch (Exception ex)
            {
                // The exception is logged at Verbose level and swallowed, so message handling
                // still completes normally.
                logger.Verbose(ex,
                    "Unable to cancel abandon script with ScriptExecutionId: {ScriptExecutionId} running as part of ProcessExecutionId: {ProcessExecutionId} on Machine: {MachineId}", message.ScriptExecutionId, message.ProcessExecutionId, message.MachineId);
            }
        }
    }
}
