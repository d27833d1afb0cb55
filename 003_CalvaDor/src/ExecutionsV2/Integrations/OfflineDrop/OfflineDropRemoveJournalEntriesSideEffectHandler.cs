/*
 * Removes the offline drop journal entries for a set of deployment ids from a project's executions
 * directory, then reports the outcome. Handle logs to a task log tied to the side effect's
 * correlation id and calls the cleaner synchronously with the message's cancellation token. It
 * then publishes a failed event with the mapped error or a succeeded event. Both events carry the
 * process, retention policy, step and machine ids together with the flushed log.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

#pragma warning disable CS0618

using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class OfflineDropRemoveJournalEntriesSideEffectHandler : IHandleSideEffect<OfflineDropRemoveJournalEntriesSideEffect>
{
    readonly NonResilientRetentionPolicyCleaner retentionPolicyCleaner;

    public OfflineDropRemoveJournalEntriesSideEffectHandler(NonResilientRetentionPolicyCleaner retentionPolicyCleaner)
    {
        this.retentionPolicyCleaner = retentionPolicyCleaner;
    }
    
    public async Task Handle(OfflineDropRemoveJournalEntriesSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropRemoveJournalEntriesSideEffect");
        var taskLog = new RemoteTaskLog(sideEffect.CorrelationId.Value);
        // Arguments here go process, step, then retention policy id, while both events below take
        // the retention policy id before the step id. DeploymentIdsToDelete selects which entries
        // are removed.
        var result = retentionPolicyCleaner.RemoveOfflineDropJournalEntries(
            sideEffect.ProcessExecutionId, 
            sideEffect.StepExecutionId, 
            sideEffect.RetentionPolicyExecutionId, 
            sideEffect.MachineId, 
            sideEffect.DeploymentIdsToDelete, 
            sideEffect.ProjectExecutionsDirectory, 
            taskLog, 
            context.CancellationToken);
        if (result.HasError)
        {
            // The null-forgiving operator relies on HasError implying that ExecutionError is set.
            var executionError = KnownExecutionErrorDtoMapper.FromKnownExecutionError(result.ExecutionError!);
            await context.Publish(
                new OfflineDropRemoveJournalEntriesFailedServiceBusEvent(
                    sideEffect.ProcessExecutionId,
                    sideEffect.RetentionPolicyExecutionId,
                    sideEffect.StepExecutionId,
                    sideEffect.MachineId,
                    executionError,
                    taskLog.FlushToDtos()));
        }
        else
        {
            await context.Publish(
                new OfflineDropRemoveJournalEntriesSucceededServiceBusEvent(
                    sideEffect.ProcessExecutionId,
                    sideEffect.RetentionPolicyExecutionId,
                    sideEffect.StepExecutionId,
                    sideEffect.MachineId,
                    taskLog.FlushToDtos()));
        }
    }
}
