/*
 * Handles the side effect that collects an offline drop artifact by zipping its staging directory
 * into the given attachment, then reports the outcome as a bus event. Success and failure are
 * mutually exclusive because the catch block publishes the failed event and returns early. Both
 * events carry the task log entries buffered under the side effect's correlation id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.OfflineDrop;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.HostServices.Model;
using NServiceBus;
using Exception = System.Exception;

namespace CalvaDor.ExecutionsV2.Integrations.OfflineDrop
{
    [Endpoint("LowDbUsageExecutionsEndpoint")]
    public class OfflineDropCollectArtifactSideEffectHandler :  IHandleSideEffect<OfflineDropCollectArtifactSideEffect>
    {
        OfflineDropArtifactAttachmentStore offlineDropArtifactAttachmentStore;

        public OfflineDropCollectArtifactSideEffectHandler(OfflineDropArtifactAttachmentStore offlineDropArtifactAttachmentStore)
        {
            this.offlineDropArtifactAttachmentStore = offlineDropArtifactAttachmentStore;
        }
        
        public async Task Handle(OfflineDropCollectArtifactSideEffect sideEffect, IMessageHandlerContext context)
        {
            using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle OfflineDropCollectArtifactSideEffect");
            // Created before the try so that either event can flush whatever this log buffered for
            // the correlation id.
            var stepTaskLog = new RemoteTaskLog(sideEffect.CorrelationId.Value);

            try
            {
                await offlineDropArtifactAttachmentStore.CreateZipArchive(sideEffect.ContentAttachmentKey, sideEffect.StagingDirectory, context.CancellationToken);
            }
            catch (Exception e)
            {
                // Any exception, including cancellation from the message context's token, is
                // mapped to a known error DTO and published rather than rethrown, so the handler
                // completes normally and the message is not retried.
                var execution = KnownExecutionErrorDtoMapper.FromException(e);
                await context.Publish(new OfflineDropCollectArtifactFailedServiceBusEvent(sideEffect.ProcessExecutionId, sideEffect.StepExecutionId, execution, stepTaskLog.FlushToDtos()));
                return;
            }
            
            // Published outside the try, so a failure while publishing propagates to the bus
            // instead of becoming a failed event.
            await context.Publish(new OfflineDropCollectArtifactSucceededServiceBusEvent(sideEffect.ProcessExecutionId, sideEffect.StepExecutionId, sideEffect.ServerTaskId, sideEffect.ContentAttachmentKey, sideEffect.ArtifactName, sideEffect.CorrelationId, stepTaskLog.FlushToDtos()));
        }
    }
}
