/*
 * Asks a Tentacle to complete a script and forwards the log lines from that call to the task log.
 * Handle first builds a client for the machine and worker arguments. Only when it gets a client
 * does it call CompleteScript and then send the gathered log events as an
 * AppendToTaskLogSideEffect. CompleteScriptSideEffectHandler also calls Handle directly and relies
 * on exceptions from CompleteScript propagating out of it.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Contracts;
using Octopus.Tentacle.Contracts.Logging;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class CleanUpTentacleWorkspaceSideEffectHandler : IHandleSideEffect<CleanUpTentacleWorkspaceSideEffect>
{
    readonly ILogger logger;
    readonly ITentacleClientFactory tentacleClientFactory;

    public CleanUpTentacleWorkspaceSideEffectHandler(
        ITentacleClientFactory tentacleClientFactory,
        ILogger logger)
    {
        this.logger = logger;
        this.tentacleClientFactory = tentacleClientFactory;
    }
        
    public async Task Handle(CleanUpTentacleWorkspaceSideEffect message, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CleanUpTentacleWorkspaceSideEffect");
        var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);
        // When no client can be made, only a warning is logged and the method returns. No log
        // events are sent and no exception reaches the caller, so a direct caller sees this as
        // success.
        if (tentacleClient == null)
        {
            logger.Warning("Tentacle client error: {Error}", error ?? "Unknown tentacle client error");
            return;
        }

        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        await CleanUpTentacle(tentacleClient, message, taskLog, context.CancellationToken);

        var appendToTaskLogSideEffect = new AppendToTaskLogSideEffect
        {
            LogEvents = taskLog.FlushToDtos(),
        };

        // Sent rather than published, so the log events go as a command to the handler of
        // AppendToTaskLogSideEffect.
        await context.Send(appendToTaskLogSideEffect);
    }

    /// <summary>
    /// Wraps CompleteScript in its own tracing activity. The command context DTO on the message is
    /// mapped to the client's command context before the call.
    /// </summary>
    static async Task<ScriptStatus?> CleanUpTentacle(TentacleClient tentacleClient, CleanUpTentacleWorkspaceSideEffect message, ITentacleClientTaskLog taskLog, CancellationToken cancellationToken)
    {
        using var activity = ExecutionsActivitySources.ExecutionsV2.StartActivity("TentacleClient.CompleteScript");
        return await tentacleClient.CompleteScript(MapFromCommandContextDtoToCommandContext.Map(message.CommandContext), taskLog, cancellationToken);
    }
}
