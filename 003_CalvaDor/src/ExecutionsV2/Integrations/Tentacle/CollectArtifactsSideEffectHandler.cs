/*
 * Gathers the artifacts a script reported on a Tentacle, stores them, and publishes whether
 * collection succeeded. Handle builds a Tentacle client for the machine; if that fails, it
 * publishes a failure event at once. Otherwise CollectArtifacts maps the artifact DTOs and passes
 * them, with the server task id, artifact factory and store, to the remote endpoint facade.
 * Success and failure events carry the same execution ids, the current clock instant, the flushed
 * task log and the command context, so the receiver can match them to the script run.
 */
using System;
using System.Linq;
using System.Threading;
using NodaTime;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.ExecutionsV2.Machines.Mappers.Artifact;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Tasks;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.Tentacle.Client;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TentacleArtifactCollection;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Client;
using ITentacleClientFactory = CalvaDor.ExecutionsV2.Integrations.Tentacle.Client.ITentacleClientFactory;

namespace CalvaDor.ExecutionsV2.Integrations.Tentacle;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class CollectArtifactsSideEffectHandler : IHandleSideEffect<CollectArtifactsSideEffect>
{
    readonly ITentacleClientFactory tentacleClientFactory;
    readonly ITaskContext taskContext;
    readonly IArtifactStore artifactStore;
    readonly IArtifactFactory artifactFactory;
    readonly IClock clock;

    public CollectArtifactsSideEffectHandler(ITentacleClientFactory tentacleClientFactory,
        IClock clock,
        ITaskContext taskContext,
        IArtifactFactory artifactFactory,
        IArtifactStore artifactStore)
    {
        this.tentacleClientFactory = tentacleClientFactory;
        this.taskContext = taskContext;
        this.artifactStore = artifactStore;
        this.artifactFactory = artifactFactory;
        this.clock = clock;
    }

    public async Task Handle(CollectArtifactsSideEffect message, IMessageHandlerContext context)
    {
        using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle CollectArtifactsSideEffect");
        var (tentacleClient, error) = await tentacleClientFactory.CreateTentacleClient(message.MachineId, message.WorkerArguments, context.CancellationToken);
        // Created before the client check so that even the early failure event carries a log list,
        // although this handler has written nothing to it at that point.
        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);
        if (tentacleClient == null)
        {
            // A missing error text falls back to a fixed message, so this failure event always has
            // an error description.
            var knownError = KnownExecutionErrorDtoMapper.FromGeneralError(error ?? "Unknown tentacle client error");
            // This constructor takes CalamariExecutionId first and ScriptExecutionId second. The
            // success event puts ScriptExecutionId first and CalamariExecutionId sixth, so keep
            // each argument order as it is when editing either call.
            await context.Publish(new ArtifactsCollectionFailedServiceBusEvent(message.CalamariExecutionId,
                message.ScriptExecutionId,
                message.ProcessExecutionId,
                message.StepExecutionId,
                message.MachineExecutionId,
                message.ActionExecutionId,
                message.CalamariExecutionPhase,
                knownError,
                clock.GetCurrentInstant(),
                message.ActionId,
                message.DeploymentTargetOnBehalfOf,
                taskLog.FlushToDtos(),
                message.CommandContext));
            return;
        }

        try
        {
            // The null-forgiving operator only quiets the compiler; the early return above already
            // rules out a null client here.
            await CollectArtifacts(tentacleClient!, message, taskLog, context.CancellationToken);
            var successEvent = new ArtifactsCollectedServiceBusEvent(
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
                message.CommandContext);
            await context.Publish(successEvent);
        }
        catch (Exception e)
        {
            // Any exception from mapping, collecting or storing becomes a published failure event
            // carrying the error DTO. Nothing is rethrown, so no exception leaves Handle on this
            // path.
            var failureEvent = new ArtifactsCollectionFailedServiceBusEvent(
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
                taskLog.FlushToDtos(),
                message.CommandContext);
            await context.Publish(failureEvent);
        }
    }

    /// <summary>
    /// The task id comes from the ambient task context and is converted to a server task id. The
    /// artifacts are therefore recorded against the running server task rather than against any id
    /// in the message.
    /// </summary>
    async Task CollectArtifacts(TentacleClient tentacleClient, CollectArtifactsSideEffect message, RemoteTaskLog taskLog, CancellationToken cancellationToken)
    {
        using var activity = ExecutionsActivitySources.ExecutionsV2.StartActivity("CollectArtifactsSideEffectHandler.CollectArtifacts");
        // ToList runs the mapping eagerly before the facade call, so a DTO that fails to map
        // aborts the whole collection before any remote work starts.
        var collectedArtifacts = message.Artifacts.Select(MapFromCollectedArtifactDtoToCollectedArtifact.Map).ToList();
        await TentacleRemoteEndpointFacade.CollectArtifacts(collectedArtifacts, taskLog, tentacleClient, taskContext.TaskId.ToServerTaskId(), artifactFactory, artifactStore, cancellationToken);
    }
}
