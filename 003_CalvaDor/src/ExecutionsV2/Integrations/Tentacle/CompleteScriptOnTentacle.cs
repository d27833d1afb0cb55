/*
 * Handles a CompleteScriptSideEffect message by creating a Tentacle client for the message's
 * machine and worker arguments, asking it to complete the script, and publishing the outcome.
 * Control takes one of three paths. If no client can be built, a
 * ScriptCompletionFailedServiceBusEvent with a general error is published. If completion succeeds,
 * a ScriptCompletedServiceBusEvent is published. If completion or that publish throws, a failure
 * event built from the exception is published instead. Every event copies the execution
 * identifiers from the message and carries the clock's current instant and the entries flushed
 * from the RemoteTaskLog.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.OpenTelemetry;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Contracts;
using Octopus.Tentacle.Contracts.Logging;


namespace CalvaDor.ExecutionsV2.Integrations.Tentacle
{
    public class CompleteScriptOnTentacle : IHandleSideEffect<CompleteScriptSideEffect>
    {
        readonly ITentacleClientFactory tentacleClientFactory;
        /// <summary>
        /// Supplies the timestamp stamped on each published event, on success and failure paths
        /// alike.
        /// </summary>
        readonly IClock clock;

        public CompleteScriptOnTentacle(ITentacleClientFactory tentacleClientFactory, IClock clock)
        {
            this.tentacleClientFactory = tentacleClientFactory;
            this.clock = clock;
        }

        public async Task Handle(CompleteScriptSideEffect message, IMessageHandlerContext context)
        {
            // The activity is linked to the trace context found in the incoming message headers.
            // It is disposed when Handle returns, so it spans client creation, completion and
            // publishing.
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(CompleteScriptSideEffect)}");

            (var tentacleClient, var errorMessage) = await
                tentacleClientFactory.CreateTentacleClient(
                    message.MachineId,
                    message.WorkerArguments,
                    context.CancellationToken);

            // The log is created before the client check so that even the no-client failure event
            // can carry flushed log entries. TaskLogCorrelationId.Value is read unconditionally.
            var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
            if (tentacleClient == null)
            {
                // When the factory returns neither a client nor an error message, the fixed text
                // "Unknown tentacle client error" is reported instead.
                await context.Publish(new ScriptCompletionFailedServiceBusEvent(
                    message.ScriptExecutionId,
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    message.MachineExecutionId,
                    message.ActionExecutionId,
                    message.CalamariExecutionPhase,
                    KnownExecutionErrorDtoMapper.FromGeneralError(errorMessage ?? "Unknown tentacle client error"),
                    clock.GetCurrentInstant(),
                    message.AcquisitionTaskPlanExecutionId,
                    message.ActionId,
                    message.DeploymentTargetOnBehalfOf,
                    taskLog.FlushToDtos()));
                // Returning here means a missing client never reaches CompleteScript, and the
                // try/catch below is not entered.
                return;
            }

            try
            {
                // The returned ScriptStatus is discarded. Success is judged only by CompleteScript
                // finishing without an exception.
                await CompleteScript(tentacleClient, message, context.CancellationToken, taskLog);

                // If the script completion fails due to some errors (e.g: script logs transfer failure The type initializer for 'Polly.PolicyRegistry' threw an exception.)
                // That should not retry whole script completion stage, but only the last action: ScriptCompletionFailedServiceBusEvent
                var scriptCompletedEvent = new ScriptCompletedServiceBusEvent(
                    message.ScriptExecutionId,
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    message.MachineExecutionId,
                    message.ActionExecutionId,
                    message.CalamariExecutionId,
                    message.CalamariExecutionPhase,
                    clock.GetCurrentInstant(),
                    message.AcquisitionTaskPlanExecutionId,
                    message.ActionId,
                    message.DeploymentTargetOnBehalfOf,
                    taskLog.FlushToDtos());
                await context.Publish(scriptCompletedEvent);
            }
            catch (Exception e)
            {
                // Any exception is turned into a published failure event instead of propagating,
                // including an OperationCanceledException from context.CancellationToken. The
                // handler therefore completes normally unless this Publish itself throws.
                var scriptCompletionFailedEvent = new ScriptCompletionFailedServiceBusEvent(
                    message.ScriptExecutionId,
                    message.ProcessExecutionId,
                    message.StepExecutionId,
                    message.MachineExecutionId,
                    message.ActionExecutionId,
                    message.CalamariExecutionPhase,
                    KnownExecutionErrorDtoMapper.FromException(e),
                    clock.GetCurrentInstant(),
                    message.AcquisitionTaskPlanExecutionId,
                    message.ActionId,
                    message.DeploymentTargetOnBehalfOf,
                    taskLog.FlushToDtos());
                await context.Publish(scriptCompletionFailedEvent);
            }
        }

        /// <summary>
        /// Converts the command context DTO back into the Tentacle command context, then lets the
        /// client complete the script while writing its log through taskLog. The activity covers
        /// only this client call.
        /// </summary>
        static async Task<ScriptStatus> CompleteScript(TentacleClient tentacleClient, CompleteScriptSideEffect message, CancellationToken cancellationToken, ITentacleClientTaskLog taskLog)
        {
            using var activity = ExecutionV2ActivitySource.Source.StartActivity($"TentacleClient.{nameof(tentacleClient.CompleteScript)}");

            var commandContext = AntiCorruptionLayer.Mappers.MapFromCommandContextDtoToCommandContext.Map(message.CommandContext);
            return await tentacleClient.CompleteScript(commandContext, taskLog, cancellationToken);
        }
    }
}
