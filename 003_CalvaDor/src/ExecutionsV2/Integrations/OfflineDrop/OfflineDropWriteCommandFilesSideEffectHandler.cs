/*
 * Writes the command files for an offline drop operation, along with its execution PowerShell
 * file, into an execution directory, then reports back. Handle first maps the incoming command
 * file DTOs to domain objects and sets up a task log from the side effect's task log correlation
 * id. It awaits the executor with a mutex name and the message's cancellation token. It then
 * publishes the generic offline drop operation failed or succeeded event, keyed by the operation,
 * process, step and machine execution ids, with the flushed log.
 */
using System.Linq;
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
    public class OfflineDropWriteCommandFilesSideEffectHandler : IHandleSideEffect<OfflineDropWriteCommandFilesSideEffect>
    {
        readonly ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor;

        public OfflineDropWriteCommandFilesSideEffectHandler(ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor)
        {
            this.offlineDropOperationExecutor = offlineDropOperationExecutor;
        }
        
        public async Task Handle(OfflineDropWriteCommandFilesSideEffect sideEffect, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropWriteCommandFilesSideEffect");
            // ToList runs the mapping eagerly, so an exception from mapping a DTO is raised here
            // before any write is attempted. An empty CommandFiles collection gives an empty list.
            var offlineDropCommandFiles = sideEffect.CommandFiles.Select(MapFromOfflineDropCommandFileDtoToOfflineDropCommandFile.Map).ToList();
            var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
            // The execution PowerShell file is split into its path and its contents, while the
            // resource directory, machine project id and statement go through unchanged. An
            // exception from this call escapes Handle, so no event is published and the log is
            // never flushed.
            var result = await offlineDropOperationExecutor
                .WriteCommandFiles(
                    sideEffect.ExecuteCalamariId,
                    sideEffect.ActionName,
                    taskLog,
                    sideEffect.ExecutionPowershellFile.Path,
                    sideEffect.ExecutionPowershellFile.Contents,
                    sideEffect.ExecutionDirectory,
                    sideEffect.MachineProjectId,
                    sideEffect.ResourceDirectory,
                    offlineDropCommandFiles,
                    sideEffect.ExecutionPowershellStatement,
                    sideEffect.MutexName,
                    context.CancellationToken);
            if (result.HasError)
            {
                // Unlike the retention handlers, the error is read from Error and mapped without a
                // null-forgiving operator.
                var executionError = KnownExecutionErrorDtoMapper.FromKnownExecutionError(result.Error);
                await context.Publish(
                    new OfflineDropOperationFailedServiceBusEvent(
                        sideEffect.OperationId,
                        sideEffect.ProcessExecutionId,
                        sideEffect.StepExecutionId,
                        sideEffect.MachineExecutionId,
                        executionError,
                        taskLog.FlushToDtos()));
            }
            else
            {
                await context.Publish(
                    new OfflineDropOperationSucceededServiceBusEvent(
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
