/*
 * Asks a remote agent to complete a script through CompleteScript and forwards the buffered log
 * lines to the server's task log. The handler builds a client for the message's machine and runs
 * CompleteScript with the mapped command context inside a traced activity. It then sends an
 * AppendToTaskLogSideEffect that holds the lines from the RemoteTaskLog. Unlike the other handlers
 * here, it publishes no success or failure event. A missing client or any exception from the call
 * propagates out of the handler, and the log lines are then not sent.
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
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Contracts;
using Octopus.Tentacle.Contracts.Logging;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class CleanUpTentacleWorkspace : IHandleSideEffect<CleanUpTentacleWorkspaceSideEffect>
    {
        private readonly ITentacleClientFactory tentacleClientFactory;

        public CleanUpTentacleWorkspace(ITentacleClientFactory tentacleClientFactory)
        {
            this.tentacleClientFactory = tentacleClientFactory;
        }

        public async Task Handle(CleanUpTentacleWorkspaceSideEffect message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CleanUpTentacleWorkspaceSideEffect");

            var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);
            var remoteLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
            // A null client becomes an ApplicationException that carries the factory's reason or a
            // fixed text, so the message fails instead of being reported as an event.
            if (tentacleClient == null)
                throw new ApplicationException(error ?? "Unknown tentacle client error");

            // This must finish before the flush below, or the sent side effect would miss the
            // lines logged during the call.
            await CleanUpTentacle(tentacleClient, message, remoteLog, context.CancellationToken);

            // This side effect handler uses the remote task log to record information about the deploy target cleanup that can be viewed in deployment logs.
            // To make sure this information hits the server the handler will send it explicitly using a side effect.
            var sideEffect = new AppendToTaskLogSideEffect
            {
                LogEvents = remoteLog.FlushToDtos()
            };
            await context.Send(sideEffect);
        }
        
        /// <summary>
        /// Runs CompleteScript inside an internal activity named after that client method, so the
        /// call is traced apart from the handler's span.
        /// </summary>
        private static async Task<ScriptStatus> CleanUpTentacle(
            TentacleClient tentacleClient,
            CleanUpTentacleWorkspaceSideEffect message,
            ITentacleClientTaskLog taskLog,
            CancellationToken cancellationToken)
        {
            using var activity = ExecutionV2ActivitySource.Source.StartActivity("TentacleClient.CompleteScript", ActivityKind.Internal);

            return await tentacleClient.CompleteScript(
                MapFromCommandContextDtoToCommandContext.Map(message.CommandContext),
                taskLog,
                cancellationToken);
        }
    }
}
