/*
 * Carries out an Argo CD sync command and reports its outcome on the bus. It creates a task log
 * from the command's correlation id, asks the sync executor to sync the named applications through
 * the given gateways, and then publishes a succeeded event. Any exception in those steps is caught
 * and turned into a failed event carrying the exception message, so those steps do not fail the
 * message. Both events carry the command's external sync id, server task id and space id.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus.ArgoCD;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAnArgoCDSyncIsTriggered
{
    [Endpoint("CoreEndpoint")]
    public class TriggerArgoCDSyncCommandHandler : IHandleMessages<TriggerArgoCDSyncCommand>
    {
        private readonly IArgoCDSyncExecutor syncExecutor;
        private readonly ITaskLogFactory taskLogFactory;

        public TriggerArgoCDSyncCommandHandler(IArgoCDSyncExecutor syncExecutor, ITaskLogFactory taskLogFactory)
        {
            this.syncExecutor = syncExecutor;
            this.taskLogFactory = taskLogFactory;
        }

        public async Task Handle(TriggerArgoCDSyncCommand command, IMessageHandlerContext context)
        {
            using var activity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle TriggerArgoCDSyncCommand");
            try
            {
                // Progress written by the sync executor goes to the task log matched by the
                // command's correlation id.
                var taskLog = taskLogFactory.Create(command.TaskLogCorrelationId);
                await syncExecutor.TriggerSync(command.GatewayIds, command.ApplicationNames, taskLog, context.CancellationToken);

                // The success event is published only after TriggerSync returns. If publishing it
                // throws, the catch below publishes a failed event as well.
                await PublishTriggerArgoCDSyncSucceededEvent(command, context);
            }
            catch (Exception ex)
            {
                // Every exception type, including cancellation, ends up here; the failed event
                // carries only ex.Message.
                await PublishTriggerArgoCDSyncFailedEvent(ex, command, context);
            }
        }

        private async Task PublishTriggerArgoCDSyncSucceededEvent(TriggerArgoCDSyncCommand command, IMessageHandlerContext context)
        {
            var evt = new TriggerArgoCDSyncSucceededServiceBusEvent(command.ExternalArgoCDSyncId, command.ServerTaskId, command.SpaceId);
            await context.Publish(evt);
        }

        private async Task PublishTriggerArgoCDSyncFailedEvent(Exception exception, TriggerArgoCDSyncCommand command, IMessageHandlerContext context)
        {
            var evt = new TriggerArgoCDSyncFailedServiceBusEvent(command.ExternalArgoCDSyncId, command.ServerTaskId, command.SpaceId, exception.Message);
            await context.Publish(evt);
        }
    }
}
