/*
 * Asks a tentacle for the current status of a script and reports the answer on the bus. The
 * handler gets a client from the factory and creates a task log before checking the client.
 * Without a client, it publishes a failed event at once. Otherwise it calls GetStatus inside a
 * child tracing activity and publishes a checked event with state, exit code, tentacle logs and
 * task log lines. Failed events echo the incoming command context unchanged, while the checked
 * event carries the context the tentacle returned for the next command.
 */
namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Workers;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Client.Scripts;
using Octopus.Tentacle.Contracts.Logging;
using NodaTime;
using NServiceBus;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class CheckScriptStatusSideEffectHandler(
    ITentacleClientFactory tentacleClientFactory,
    IClock clock)
    : IHandleSideEffect<CheckScriptStatusSideEffect>
{
    public async Task Handle(CheckScriptStatusSideEffect message, IMessageHandlerContext context)
    {
        using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CheckScriptStatusSideEffect");

        var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);
        // Created before the null check so the early failed event can also carry task log lines.
        // Because it sits outside the try, an exception here leaves the handler without publishing
        // any event.
        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        if (tentacleClient == null)
        {
            // A null error text from the factory falls back to a fixed message.
            var errorDto = KnownExecutionErrorDtoMapper.FromGeneralError(error ?? "Unknown tentacle client error");
            // The incoming CommandContext is echoed back because no newer context was returned on
            // this path.
            await context.Publish(new ScriptStatusCheckFailedServiceBusEvent(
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
                message.DeploymentTargetOnBehalfOf,
                taskLog.FlushToDtos(),
                message.CommandContext));
            return;
        }

        try
        {
            // The handler's cancellation token is passed through to the tentacle client's status
            // call.
            var getStatusResult = await GetStatus(tentacleClient, message, context.CancellationToken, taskLog);

#pragma warning disable CS0618 // Type or member is obsolete
            // Unlike the failed event, the checked event also carries the server task correlation
            // id and the machine id. The task log is flushed after the call, so it includes what
            // the client wrote while fetching the status.
            await context.Publish(new ScriptStatusCheckedServiceBusEventV2(
                message.ScriptExecutionId,
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.ActionExecutionId,
                message.CalamariExecutionId,
                message.CalamariExecutionPhase,
                getStatusResult.ScriptStatus.State,
                getStatusResult.ScriptStatus.ExitCode,
                message.ServerTaskCorrelationId,
                clock.GetCurrentInstant(),
                message.MachineId,
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                MapFromCommandContextToCommandContextDto.Map(getStatusResult.ContextForNextCommand),
                new ScriptStatusCheckedServiceBusEventV2.OutputResponse(
                    getStatusResult.ScriptStatus.Logs,
                    taskLog.FlushToDtos())));
#pragma warning restore CS0618 // Type or member is obsolete
        }
        catch (Exception e)
        {
            // Exceptions from the status call, the context mapping or publishing the checked event
            // all become a failed event built from the exception.
            var errorDto = KnownExecutionErrorDtoMapper.FromException(e);
            await context.Publish(new ScriptStatusCheckFailedServiceBusEvent(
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
                message.DeploymentTargetOnBehalfOf,
                taskLog.FlushToDtos(),
                message.CommandContext));
        }
    }

    /// <summary>
    /// Wraps the status call in an internal activity named TentacleClient.GetStatus so the tentacle
    /// round trip appears as its own span. StartActivity returns null when nothing is listening,
    /// which the using declaration accepts.
    /// </summary>
    private static async Task<ScriptOperationExecutionResult> GetStatus(
        TentacleClient tentacleClient,
        CheckScriptStatusSideEffect message,
        System.Threading.CancellationToken cancellationToken,
        ITentacleClientTaskLog taskLog)
    {
        using var tentaclClientSpan = ExecutionsActivitySources.ExecutionsV2.StartActivity("TentacleClient.GetStatus", ActivityKind.Internal);
        return await tentacleClient.GetStatus(
            MapFromCommandContextDtoToCommandContext.Map(message.CommandContext), taskLog, cancellationToken);
    }
}
