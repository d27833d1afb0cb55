/*
 * Asks a remote agent for the status of a running script and reports the result as a bus event.
 * The handler builds a tentacle client for the message's machine, and GetStatus maps the stored
 * command context back into a client command context before querying the agent inside its own
 * tracing activity. A RemoteTaskLog created before any call buffers the client's log lines. It is
 * flushed into whichever event is published, the checked event or the failed event, so those lines
 * reach the server on both paths. The failed event returns the incoming command context unchanged,
 * while the checked event carries the context for the next command.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using NodaTime;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.OpenTelemetry;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Client.Scripts;
using Octopus.Tentacle.Contracts.Logging;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class CheckStatusOfScriptOnTentacle : IHandleSideEffect<CheckScriptStatusSideEffect>
    {
        private readonly ITentacleClientFactory tentacleClientFactory;
        private readonly IClock clock;

        public CheckStatusOfScriptOnTentacle(ITentacleClientFactory tentacleClientFactory, IClock clock)
        {
            this.tentacleClientFactory = tentacleClientFactory;
            this.clock = clock;
        }

        public async Task Handle(CheckScriptStatusSideEffect message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CheckScriptStatusSideEffect");

            // A null client signals that creation failed; an exception thrown here is outside the
            // try block and leaves the handler.
            var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);
            // This is created before the null check, so the failure event below can also be given
            // a flushed log list.
            var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
            
            if (tentacleClient == null)
            {
                var knownErrorDto = KnownExecutionErrorDtoMapper.FromGeneralError(error ?? "Unknown tentacle client error");
                // The incoming command context is sent back unchanged, because no new context was
                // obtained from the agent.
                await context.Publish(new ScriptStatusCheckFailedServiceBusEvent(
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
                    message.DeploymentTargetOnBehalfOf,
                    taskLog.FlushToDtos(),
                    message.CommandContext));

                return;
            }

            try
            {
                // The handler's cancellation token is passed through, so a cancelled handler ends
                // the status call with an exception that the catch below turns into a failed
                // event.
                var state = await GetStatus(tentacleClient, message, context.CancellationToken, taskLog);

                // Only this success event carries ServerTaskCorrelationId and MachineId. Its log
                // list is flushed after GetStatus, so it includes the lines written during the
                // call.
                await context.Publish(new ScriptStatusCheckedServiceBusEventV2(
                    message.ScriptExecutionId,
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    message.MachineExecutionId,
                    message.ActionExecutionId,
                    message.CalamariExecutionId,
                    message.CalamariExecutionPhase,
                    state.ScriptStatus.State,
                    state.ScriptStatus.ExitCode,
                    message.ServerTaskCorrelationId,
                    clock.GetCurrentInstant(),
                    message.MachineId,
                    message.ActionId,
                    message.DeploymentTargetOnBehalfOf,
                    MapFromCommandContextToCommandContextDto.Map(state.ContextForNextCommand),
                    new ScriptStatusCheckedServiceBusEventV2.OutputResponse(state.ScriptStatus.Logs, taskLog.FlushToDtos())));
            }
            catch (Exception ex)
            {
                // Flushing here gathers whatever the client logged before it threw, so that
                // partial output reaches the server along with the error.
                await context.Publish(new ScriptStatusCheckFailedServiceBusEvent(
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
                    message.DeploymentTargetOnBehalfOf,
                    taskLog.FlushToDtos(),
                    message.CommandContext));
            }
        }

        /// <summary>
        /// Wraps the client call in an internal activity named after the client method, so the
        /// call's duration is traced separately from the handler's span.
        /// </summary>
        private static async Task<ScriptOperationExecutionResult> GetStatus(
            TentacleClient tentacleClient,
            CheckScriptStatusSideEffect message,
            CancellationToken cancellationToken,
            ITentacleClientTaskLog taskLog)
        {
            using var activity = ExecutionV2ActivitySource.Source.StartActivity("TentacleClient.GetStatus", ActivityKind.Internal);

            return await tentacleClient.GetStatus(MapFromCommandContextDtoToCommandContext.Map(message.CommandContext),
                taskLog, cancellationToken);
        }
    }
}
