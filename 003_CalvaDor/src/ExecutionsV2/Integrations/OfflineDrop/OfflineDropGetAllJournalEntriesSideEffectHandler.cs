/*
 * Reads every offline drop journal entry under a project's executions directory and publishes
 * them, or the error, on the bus. Handle logs to a task log tied to the side effect's correlation
 * id and calls the retention policy cleaner synchronously with the message's cancellation token.
 * On success it maps each entry to a DTO before publishing the succeeded event; on failure it
 * publishes the failed event with the mapped error. Both events carry the process, retention
 * policy, step and machine ids plus the flushed log.
 */
using System.Linq;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop;

using CalvaDor.ExecutionsV2.Model.Executions;

#pragma warning disable CS0618

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class OfflineDropGetAllJournalEntriesSideEffectHandler : IHandleSideEffect<OfflineDropGetAllJournalEntriesSideEffect>
{
    readonly RetentionPolicyCleaner retentionPolicyCleaner;

    public OfflineDropGetAllJournalEntriesSideEffectHandler(RetentionPolicyCleaner retentionPolicyCleaner)
    {
        this.retentionPolicyCleaner = retentionPolicyCleaner;
    }

    public async Task Handle(OfflineDropGetAllJournalEntriesSideEffect sideEffect, IMessageHandlerContext context)
    {
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropGetAllJournalEntriesSideEffect");
        var taskLog = new RemoteTaskLog(sideEffect.CorrelationId.Value);
        // This handler uses RetentionPolicyCleaner, not the NonResilientRetentionPolicyCleaner
        // used by the delete and remove handlers. The call returns synchronously, and an exception
        // from it leaves Handle without publishing.
        var journalEntriesResult = retentionPolicyCleaner.GetAllOfflineDropJournalEntries(
            sideEffect.ProjectExecutionsDirectory, 
            taskLog, 
            context.CancellationToken);
        if (journalEntriesResult.HasError)
        {
            // Error is taken to be non-null whenever HasError is true.
            var executionError = KnownExecutionErrorDtoMapper.FromKnownExecutionError(journalEntriesResult.Error!);
            await context.Publish(
                new OfflineDropGetAllJournalEntriesFailedServiceBusEvent(
                    sideEffect.ProcessExecutionId,
                    sideEffect.RetentionPolicyExecutionId,
                    sideEffect.StepExecutionId,
                    sideEffect.MachineId,
                    executionError,
                    taskLog.FlushToDtos()));
        }
        else
        {
            // Value is assumed non-null on success. ToList maps the entries eagerly so the event
            // holds a concrete list; an empty result yields an empty list and is still published
            // as success.
            var journalEntriesDto = 
                journalEntriesResult
                    .Value!
                    .Select(MapFromJournalEntryToOfflineDropJournalEntryDto.Map)
                    .ToList();
            await context.Publish(
                new OfflineDropGetAllJournalEntriesSucceededServiceBusEvent(
                    sideEffect.ProcessExecutionId,
                    sideEffect.RetentionPolicyExecutionId,
                    sideEffect.StepExecutionId,
                    sideEffect.MachineId,
                    journalEntriesDto,
                    taskLog.FlushToDtos()));
        }
    }
}
