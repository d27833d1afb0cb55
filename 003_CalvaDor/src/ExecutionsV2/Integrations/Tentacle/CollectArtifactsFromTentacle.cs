/*
 * Collects the artifacts listed in the message from a remote agent and reports the result as a bus
 * event. The handler builds a client for the message's machine. CollectArtifacts maps each
 * artifact entry in the message to the orchestration model and passes the list, the task log, the
 * client and the artifact store to TentacleRemoteEndpointFacade. A RemoteTaskLog created at the
 * start buffers log lines, which are flushed into whichever event is published. The collected
 * event is published on success, and the collection-failed event is published when no client can
 * be built or an exception is thrown. Both events carry the incoming command context back
 * unchanged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Machines.Mappers.Artifact;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.ExecutionsV2.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Client;
using Serilog;
using ITentacleClientFactory = CalvaDor.ExecutionsV2.Integrations.Tentacle.Client.ITentacleClientFactory;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class CollectArtifactsFromTentacle : IHandleSideEffect<CollectArtifactsSideEffect>
    {
        private readonly ITentacleClientFactory tentacleClientFactory;
        /// <summary>
        /// This class does not read the store itself; it hands the store to the facade on each
        /// collection.
        /// </summary>
        private readonly IArtifactStore artifactStore;
        private readonly IClock clock;

        public CollectArtifactsFromTentacle(ITentacleClientFactory tentacleClientFactory, IClock clock, IArtifactStore artifactStore)
        {
            this.tentacleClientFactory = tentacleClientFactory;
            this.artifactStore = artifactStore;
            this.clock = clock;
        }

        public async Task Handle(CollectArtifactsSideEffect message, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CollectArtifactsSideEffect");

            // A null client signals that creation failed; an exception thrown here is outside the
            // try block and leaves the handler.
            var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);
            // This is created before the null check, so even the early failure event can include a
            // flushed log list.
            var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);

            if (tentacleClient == null)
            {
                // A null error text is replaced with a fixed message, so the failure event still
                // carries a reason.
                var knownErrorDto = KnownExecutionErrorDtoMapper.FromGeneralError(error ?? "Unknown tentacle client error");

                await context.Publish(new ArtifactsCollectionFailedServiceBusEvent(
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
                // This is awaited before the success publish, so the collected event is sent only
                // once the facade call has returned without throwing.
                await CollectArtifacts(tentacleClient, message, taskLog, context.CancellationToken);

                // The argument order starts with ScriptExecutionId here but with
                // CalamariExecutionId in the failure events, so match each constructor. The log is
                // flushed after collection, so it holds the lines written during it.
                await context.Publish(new ArtifactsCollectedServiceBusEvent(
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
                    taskLog.FlushToDtos(),
                    message.CommandContext));
            }
            catch (Exception ex)
            {
                // The error details are mapped from the exception, and the lines logged before the
                // failure are flushed into this event.
                await context.Publish(new ArtifactsCollectionFailedServiceBusEvent(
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
        /// This is an instance method, not a static one like the helpers in the other handlers,
        /// because it needs the artifactStore field.
        /// </summary>
        private async Task CollectArtifacts(TentacleClient tentacleClient, CollectArtifactsSideEffect message, RemoteTaskLog taskLog, CancellationToken cancellationToken)
        {
            using var activity = ExecutionV2ActivitySource.Source.StartActivity("CollectArtifactsFromTentacle.CollectArtifacts", ActivityKind.Internal);
            
            // Select followed by ToList maps the entries into one concrete list for the facade, so
            // an empty Artifacts collection is passed on as an empty list. A mapping exception
            // surfaces in the handler's catch block as a failed event.
            await TentacleRemoteEndpointFacade.CollectArtifacts(
                message.Artifacts.Select(x => MapFromCollectedArtifactDtoToCollectedArtifact.Map(x)).ToList(),
                taskLog,
                tentacleClient,
                artifactStore,
                cancellationToken);
        }
    }
}
