/*
 * Writes one script file for an offline drop operation and publishes whether it worked. Handle
 * turns the side effect's file name and byte content into a Tentacle ScriptFile backed by a
 * Halibut data stream. It awaits the executor with a separate file name and the message's
 * cancellation token. It then publishes the generic offline drop operation failed or succeeded
 * event. No task log is created here, so both events carry a new empty log list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Halibut;
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using Octopus.Tentacle.Contracts;
#pragma warning disable CS0618

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class OfflineDropWriteScriptFileSideEffectHandler : IHandleSideEffect<OfflineDropWriteScriptFileSideEffect>
    {
        readonly ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor;

        public OfflineDropWriteScriptFileSideEffectHandler(ServiceBasedOfflineDropOperationExecutor offlineDropOperationExecutor)
        {
            this.offlineDropOperationExecutor = offlineDropOperationExecutor;
        }
        
        public async Task Handle(OfflineDropWriteScriptFileSideEffect sideEffect, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropWriteScriptFileSideEffect");
            
            // DataStream.FromBytes wraps the received content bytes so that the file can be handed
            // on as a Halibut stream. The ScriptFile keeps the name sent in the side effect, and
            // FileName is passed to the executor separately.
            var scriptFile = new ScriptFile(sideEffect.ScriptFile.Name, DataStream.FromBytes(sideEffect.ScriptFile.Content));
            var result = await offlineDropOperationExecutor
                .WriteScriptFile(
                    scriptFile,
                    sideEffect.FileName,
                    context.CancellationToken);
            if (result.HasError)
            {
                // An exception from WriteScriptFile escapes Handle before this point, so no event
                // is published in that case.
                var executionError = KnownExecutionErrorDtoMapper.FromKnownExecutionError(result.Error);
                // The event constructor takes a log list, and this handler collects no log output,
                // so a fresh empty list is sent in both branches.
                await context.Publish(
                    new OfflineDropOperationFailedServiceBusEvent(
                        sideEffect.OperationId,
                        sideEffect.ProcessExecutionId,
                        sideEffect.StepExecutionId,
                        sideEffect.MachineExecutionId,
                        executionError,
                        new List<LogEventDto>()));
            }
            else
            {
                await context.Publish(
                    new OfflineDropOperationSucceededServiceBusEvent(
                        sideEffect.OperationId,
                        sideEffect.ProcessExecutionId,
                        sideEffect.StepExecutionId,
                        sideEffect.MachineExecutionId, new List<LogEventDto>()));
            }
        }
    }
}
#pragma warning restore CS0618
