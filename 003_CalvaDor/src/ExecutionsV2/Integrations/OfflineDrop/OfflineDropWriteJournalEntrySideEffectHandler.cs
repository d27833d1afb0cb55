/*
 * Records one offline drop journal entry in a project's executions directory and publishes the
 * outcome. Handle builds a task log from the side effect's task log correlation id, maps the
 * incoming journal entry DTO to the domain entry, and awaits the executor with the message's
 * cancellation token. It publishes journal-entry-specific failed or succeeded events rather than
 * the generic operation events. Both events carry the operation id, the process, step and machine
 * execution ids, and the flushed log.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

#pragma warning disable CS0618

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class OfflineDropWriteJournalEntrySideEffectHandler : IHandleSideEffect<OfflineDropWriteJournalEntrySideEffect>
    {
        readonly ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor;

        public OfflineDropWriteJournalEntrySideEffectHandler(ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor)
        {
            this.offlineDropOperationExecutor = offlineDropOperationExecutor;
        }
        
        public async Task Handle(OfflineDropWriteJournalEntrySideEffect sideEffect, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropWriteJournalEntrySideEffect");
            var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
            // Mapping happens before the write, so an exception from it escapes Handle, no event
            // is published and nothing is written.
            var journalEntry = MapFromOfflineDropJournalEntryDtoToJournalEntry.Map(sideEffect.OfflineDropJournalEntry);
            // Only the entry, the log and the directory reach the executor. The operation and
            // execution ids stay in the handler and are used only to address the reply events.
            var result = await offlineDropOperationExecutor
                .WriteJournalEntry(
                    journalEntry,
                    taskLog,
                    sideEffect.ProjectExecutionsDirectory,
                    context.CancellationToken);
            if (result.HasError)
            {
                var executionError = KnownExecutionErrorDtoMapper.FromKnownExecutionError(result.Error);
                await context.Publish(
                    new OfflineDropWriteJournalEntryFailedServiceBusEvent(
                        sideEffect.OperationId,
                        sideEffect.ProcessExecutionId,
                        sideEffect.StepExecutionId,
                        sideEffect.MachineExecutionId,
                        executionError,
                        taskLog.FlushToDtos()));
            }
            else
            {
                // FlushToDtos is called once per message, in whichever branch runs.
                await context.Publish(
                    new OfflineDropWriteJournalEntrySucceededServiceBusEvent(
                        sideEffect.OperationId,
                        sideEffect.ProcessExecutionId,
                        sideEffect.StepExecutionId,
                        sideEffect.MachineExecutionId,
                        taskLog.FlushToDtos()));
            }
        }
    }
}
#pragma warning restore CS0618
