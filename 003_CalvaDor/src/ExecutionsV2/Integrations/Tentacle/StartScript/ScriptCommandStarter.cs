/*
 * Sends a prepared ExecuteScriptCommand to a Tentacle and reports the outcome on the service bus.
 * The two public entry points differ only in the StartScriptIsBeingReAttempted flag they pass to
 * the Tentacle client. Control first creates a client for the side effect's machine or worker. If
 * that fails, a ScriptStartingFailedServiceBusEvent is published with the factory's error.
 * Otherwise the script is started inside a tracing activity and a ScriptStartedServiceBusEventV2
 * is published with the script state, exit code, next-command context and flushed task log; any
 * exception there becomes a failure event.
 */
using System;
using System.Threading.Tasks;
using Halibut;
using NodaTime;
using NServiceBus;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartScript;
using CalvaDor.ExecutionsV2.Model.CalamariExecutions;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Client.Scripts;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts.Logging;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle.StartScript
{
    /// <summary>
    /// Stateless apart from its two injected dependencies, so one instance can serve several
    /// handlers.
    /// </summary>
    public class ScriptCommandStarter
    {
        readonly ITentacleClientFactory tentacleClientFactory;
        /// <summary>
        /// Supplies the timestamp written into both the started and failed events.
        /// </summary>
        readonly IClock clock;

        public ScriptCommandStarter(ITentacleClientFactory tentacleClientFactory, IClock clock)
        {
            this.tentacleClientFactory = tentacleClientFactory;
            this.clock = clock;
        }

        /// <summary>
        /// Passes StartScriptIsBeingReAttempted.Yes, telling the Tentacle client that this start
        /// may repeat an earlier attempt.
        /// </summary>
        public async Task StartScriptCommandAtLeastOnce(IStartScriptOnTentacleSideEffect sideEffect, IMessageHandlerContext context, RemoteTaskLog taskLog,
            ExecuteScriptCommand executeScriptCommand)
        {
            await StartScriptAndPublishEvent(sideEffect, StartScriptIsBeingReAttempted.Yes, context, taskLog, executeScriptCommand);
        }

        /// <summary>
        /// Passes StartScriptIsBeingReAttempted.No, for commands that must not be started a second
        /// time.
        /// </summary>
        public async Task StartScriptCommandAtMostOnce(IStartScriptOnTentacleSideEffect sideEffect, IMessageHandlerContext context, RemoteTaskLog taskLog,
            ExecuteScriptCommand executeScriptCommand)
        {
            await StartScriptAndPublishEvent(sideEffect, StartScriptIsBeingReAttempted.No, context, taskLog, executeScriptCommand);
        }

        async Task StartScriptAndPublishEvent(IStartScriptOnTentacleSideEffect sideEffect, StartScriptIsBeingReAttempted attemptType, IMessageHandlerContext context, RemoteTaskLog taskLog, ExecuteScriptCommand executeScriptCommand)
        {
            // The factory returns either a client or an error text; a null client is the only
            // failure signal checked.
            var (tentacleClient, error) = await tentacleClientFactory
                .CreateTentacleClient(sideEffect.MachineId, sideEffect.WorkerDto, context.CancellationToken);

            if (tentacleClient is null)
            {
                await PublishScriptStartingFailedEvent(sideEffect, taskLog, context, error);
                return;
            }
            
            await StartScriptAndPublishEvent(sideEffect, attemptType, context, executeScriptCommand, taskLog, tentacleClient);
        }

        async Task PublishScriptStartingFailedEvent(IStartScriptOnTentacleSideEffect sideEffect, RemoteTaskLog taskLog, IMessageHandlerContext context, string? error)
        {
            // A null error text from the factory is replaced with "Unknown Error" so the event
            // always carries a message.
            var executionError = KnownExecutionErrorDtoMapper.FromGeneralError(error ?? "Unknown Error");
            await PublishScriptStartingFailedEvent(sideEffect, taskLog, context, executionError);
        }

        async Task PublishScriptStartingFailedEvent(IStartScriptOnTentacleSideEffect sideEffect, RemoteTaskLog taskLog, IMessageHandlerContext context, KnownExecutionErrorDto error)
        {
            // StepExecutionId and MachineExecutionId are asserted non-null here; the task log is
            // flushed so its buffered entries travel with the event.
            var message = new ScriptStartingFailedServiceBusEvent(sideEffect.CalamariExecutionId,
                sideEffect.ScriptExecutionId,
                sideEffect.ProcessExecutionId,
                sideEffect.StepExecutionId!,
                sideEffect.MachineExecutionId!,
                sideEffect.ActionExecutionId,
                sideEffect.CalamariExecutionPhase,
                error,
                clock.GetCurrentInstant(),
                sideEffect.ActionId,
                sideEffect.DeploymentTargetOnBehalfOf,
                taskLog.FlushToDtos());

            await context.Publish(message);
        }

        async Task StartScriptAndPublishEvent(IStartScriptOnTentacleSideEffect sideEffect,
            StartScriptIsBeingReAttempted attemptType,
            IMessageHandlerContext context,
            ExecuteScriptCommand executeScriptCommand,
            RemoteTaskLog taskLog,
            TentacleClient tentacleClient)
        {
            // The try covers both the Tentacle call and the publish, so a failed publish of the
            // started event also ends in a failure event.
            try
            {
                var startScriptResult = await StartScript(tentacleClient, attemptType, executeScriptCommand, context.CancellationToken, taskLog);

                // The context for the next command is mapped to a DTO so later commands can
                // continue the same script session.
                var message = new ScriptStartedServiceBusEventV2(sideEffect.ScriptExecutionId,
                    sideEffect.ProcessExecutionId,
                    sideEffect.StepExecutionId!,
                    sideEffect.MachineExecutionId!,
                    sideEffect.ActionExecutionId,
                    sideEffect.CalamariExecutionId,
                    sideEffect.CalamariExecutionPhase,
                    clock.GetCurrentInstant(),
                    sideEffect.MachineId,
                    sideEffect.ActionId,
                    sideEffect.DeploymentTargetOnBehalfOf,
                    MapFromCommandContextToCommandContextDto.Map(startScriptResult.ContextForNextCommand),
                    startScriptResult.ScriptStatus.State,
                    startScriptResult.ScriptStatus.ExitCode,
                    new ScriptStartedServiceBusEventV2.OutputResponse(
                        startScriptResult.ScriptStatus.Logs,
                        taskLog.FlushToDtos()));

                await context.Publish(message);
            }
            catch (Exception e)
            {
                // Any exception is converted to a known error DTO instead of propagating, so the
                // message handler completes normally.
                var error = KnownExecutionErrorDtoMapper.FromException(e);
                await PublishScriptStartingFailedEvent(sideEffect, taskLog, context, error);
            }
        }

        static async Task<ScriptOperationExecutionResult> StartScript(TentacleClient tentacleClient,
            StartScriptIsBeingReAttempted attemptType,
            ExecuteScriptCommand executeScriptCommand,
            System.Threading.CancellationToken cancellationToken,
            ITentacleClientTaskLog taskLog)
        {
            // The activity is disposed when the method returns, so its span covers the whole
            // awaited Tentacle call.
            using var activity = ExecutionsActivitySources.ExecutionsV2.StartActivity(
                "TentacleClient.StartScript",
                System.Diagnostics.ActivityKind.Internal);

            return await tentacleClient.StartScript(executeScriptCommand, attemptType, taskLog, cancellationToken);
        }
    }
}
