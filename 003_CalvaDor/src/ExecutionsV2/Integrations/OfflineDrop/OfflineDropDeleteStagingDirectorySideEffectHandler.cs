/*
 * Deletes the staging directory that collecting an offline drop as an artifact left on a machine,
 * and publishes whether that worked. Handle awaits the executor with the message's cancellation
 * token and maps any known error to a DTO. It then publishes a failed or succeeded event keyed by
 * the process and step execution ids. Unlike the other handlers here it keeps no task log, so
 * neither event carries log entries.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.CollectOfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

#pragma warning disable CS0618

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class OfflineDropDeleteStagingDirectorySideEffectHandler : IHandleSideEffect<OfflineDropDeleteStagingDirectorySideEffect>
{
    readonly ServiceBasedCollectOfflineDropAsArtifactExecutor collectOfflineDropAsArtifactExecutor;

    public OfflineDropDeleteStagingDirectorySideEffectHandler(ServiceBasedCollectOfflineDropAsArtifactExecutor collectOfflineDropAsArtifactExecutor)
    {
        this.collectOfflineDropAsArtifactExecutor = collectOfflineDropAsArtifactExecutor;
    }
    
    public async Task Handle(OfflineDropDeleteStagingDirectorySideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropDeleteStagingDirectorySideEffect");
        
        // Cancelling the message context is passed through to the deletion; an exception here
        // propagates out of Handle and no event is published.
        var cleanupResult = 
            await collectOfflineDropAsArtifactExecutor
                .DeleteOfflineDropStagingDirectory(
                    sideEffect.ProcessExecutionId, 
                    sideEffect.StepExecutionId, 
                    sideEffect.MachineId, 
                    sideEffect.StagingDirectory, 
                    context.CancellationToken);
        if (cleanupResult.HasError)
        {
            // HasError is taken to guarantee that ExecutionError is non-null, hence the
            // null-forgiving operator.
            var executionError = KnownExecutionErrorDtoMapper.FromKnownExecutionError(cleanupResult.ExecutionError!);
            await context.Publish(
                new OfflineDropDeleteStagingDirectoryFailedServiceBusEvent(
                    sideEffect.ProcessExecutionId, 
                    sideEffect.StepExecutionId, 
                    executionError));
        }
        else
        {
            await context.Publish(
                new OfflineDropDeleteStagingDirectorySucceededServiceBusEvent(
                    sideEffect.ProcessExecutionId, 
                    sideEffect.StepExecutionId));
        }
    }
}
