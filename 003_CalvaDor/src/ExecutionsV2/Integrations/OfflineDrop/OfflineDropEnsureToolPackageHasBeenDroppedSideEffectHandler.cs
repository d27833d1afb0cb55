/*
 * Makes sure the tool package of a given version has been dropped into an execution directory for
 * an offline drop, then reports the outcome. Handle gives the executor a task log built from the
 * side effect's task log correlation id, a mutex name and the message's cancellation token. It
 * then publishes the generic offline drop operation failed or succeeded event. Both events carry
 * the operation id with the process, step and machine execution ids and the flushed log.
 */
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;

#pragma warning disable CS0618

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class OfflineDropEnsureToolPackageHasBeenDroppedSideEffectHandler : IHandleSideEffect<OfflineDropEnsureToolPackageHasBeenDroppedSideEffect>
    {
        readonly ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor;

        public OfflineDropEnsureToolPackageHasBeenDroppedSideEffectHandler(ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor)
        {
            this.offlineDropOperationExecutor = offlineDropOperationExecutor;
        }
        
        public async Task Handle(OfflineDropEnsureToolPackageHasBeenDroppedSideEffect sideEffect, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropEnsureToolPackageHasBeenDroppedSideEffect");
            // The log is created before the call so the executor can write to it, and it is
            // flushed once, into whichever event is published.
            var taskLog = new RemoteTaskLog(sideEffect.TaskLogCorrelationId.Value);
            // The mutex name is passed through unchanged; an exception from the executor escapes
            // Handle, so no event is published and the log is never flushed.
            var result = await offlineDropOperationExecutor
                .EnsureToolPackageHasBeenDropped(
                    sideEffect.PackageVersion,
                    sideEffect.ExecutionDirectory,
                    taskLog,
                    sideEffect.MutexName,
                    context.CancellationToken);
            if (result.HasError)
            {
                // This result exposes Error rather than ExecutionError, and it is passed to the
                // mapper without a null-forgiving operator.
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
