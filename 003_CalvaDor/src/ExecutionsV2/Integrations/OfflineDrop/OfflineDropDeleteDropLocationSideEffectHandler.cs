/*
 * Deletes an offline drop location on a machine as one retention side effect, then reports the
 * outcome on the bus. Handle opens a tracing activity and sets up a task log tied to the side
 * effect's correlation id. It calls the cleaner synchronously, then publishes either a failed or a
 * succeeded event that carries the same identifiers and the flushed log.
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

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class OfflineDropDeleteDropLocationSideEffectHandler : IHandleSideEffect<OfflineDropDeleteDropLocationSideEffect>
{
    readonly NonResilientRetentionPolicyCleaner retentionPolicyCleaner;

    public OfflineDropDeleteDropLocationSideEffectHandler(NonResilientRetentionPolicyCleaner retentionPolicyCleaner)
    {
        this.retentionPolicyCleaner = retentionPolicyCleaner;
    }
    
    public async Task Handle(OfflineDropDeleteDropLocationSideEffect sideEffect, IMessageHandlerContext context)
    {
        // The activity is linked to the incoming message headers and disposed when Handle returns,
        // so the cleaner call and both publishes run inside it.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropDeleteDropLocationSideEffect");
        var taskLog = new RemoteTaskLog(sideEffect.CorrelationId.Value);
        // This call is not awaited and takes no cancellation token; an exception from it leaves
        // Handle without publishing either event.
        var result = retentionPolicyCleaner.DeleteOfflineDropLocation(
            sideEffect.ProcessExecutionId,
            sideEffect.StepExecutionId,
            sideEffect.RetentionPolicyExecutionId,
            sideEffect.MachineId,
            sideEffect.DroppedTo,
            taskLog);
        if (result.HasError)
        {
            // The null-forgiving operator relies on HasError meaning ExecutionError is set.
            var executionError = KnownExecutionErrorDtoMapper.FromKnownExecutionError(result.ExecutionError!);
            // The event takes the retention policy execution id before the step execution id, the
            // reverse of the cleaner call's order, so keep the positions straight when editing.
            await context.Publish(
                new OfflineDropDeleteDropLocationFailedServiceBusEvent(
                    sideEffect.ProcessExecutionId,
                    sideEffect.RetentionPolicyExecutionId,
                    sideEffect.StepExecutionId,
                    sideEffect.MachineId,
                    sideEffect.DroppedTo,
                    executionError,
                    taskLog.FlushToDtos()));
        }
        else
        {
            await context.Publish(
                new OfflineDropDeleteDropLocationSucceededServiceBusEvent(
                    sideEffect.ProcessExecutionId,
                    sideEffect.RetentionPolicyExecutionId,
                    sideEffect.StepExecutionId,
                    sideEffect.MachineId,
                    sideEffect.DroppedTo,
                    taskLog.FlushToDtos()));
        }
    }
}
