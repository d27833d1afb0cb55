/*
 * Reacts to a server task being cancelled by sending a cancel command to the process execution
 * behind it, but only when the task ran on the V2 resilient pipeline. Handle first checks the
 * pipeline recorded on the event's task. It then loads that task's ServerTaskProcessExecution
 * record from a read-only document store. It builds a CancelProcessExecutionCommand from the
 * record's process execution, server task and space ids and sends it on the core service bus. The
 * two dependencies are injected and never change after construction.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Infrastructure;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTaskProcessExecutions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace Octopus.Core.AntiCorruptionLayer.ServerTasks
{
    public class WhenAServerTaskIsCancelledCancelProcessExecution :
        IHandleDomainEvent<ServerTaskCancellingDomainEvent>
    {
        /// <summary>
        /// Used only to send the cancel command; the handler never waits for that command to be
        /// processed.
        /// </summary>
        private readonly ICoreServiceBus coreServiceBus;

        /// <summary>
        /// Holds the link from a server task to its process execution, keyed by the server task id,
        /// and is only read here.
        /// </summary>
        private readonly IReadOnlyDocumentStore<ServerTaskProcessExecution, Features.ServerTaskProcessExecutions.MessageContracts.ServerTaskProcessExecutionId>
            serverTaskProcessExecutionDocumentStore;

        public WhenAServerTaskIsCancelledCancelProcessExecution(
            ICoreServiceBus coreServiceBus,
            IReadOnlyDocumentStore<ServerTaskProcessExecution, Features.ServerTaskProcessExecutions.MessageContracts.ServerTaskProcessExecutionId>
                serverTaskProcessExecutionDocumentStore)
        {
            this.coreServiceBus = coreServiceBus;
            this.serverTaskProcessExecutionDocumentStore = serverTaskProcessExecutionDocumentStore;
        }

        public async Task Handle(
            ServerTaskCancellingDomainEvent domainEvent,
            CancellationToken cancellationToken)
        {
            // Tasks on any other pipeline are ignored, so nothing is looked up or sent for them.
            if (ServerTaskWasRunInV2Pipeline(domainEvent))
            {
                var serverTaskId = domainEvent.ServerTask.Id.ToServerTaskId();
                // The ids for the command come from this stored record rather than from the event,
                // so the record must already exist for the task.
                var serverTaskProcessExecution = await serverTaskProcessExecutionDocumentStore
                    .Find(serverTaskId, cancellationToken);

                var command = new CancelProcessExecutionCommand(serverTaskProcessExecution.ProcessExecutionId,
                    serverTaskProcessExecution.ServerTaskId,
                    serverTaskProcessExecution.SpaceId);

                await coreServiceBus.Send(command, cancellationToken);
            }
        }

        private static bool ServerTaskWasRunInV2Pipeline(ServerTaskCancellingDomainEvent domainEvent)
        {
            // GetValueOrDefault turns an unset pipeline into the enum's default value instead of
            // throwing, so an unset pipeline matches only if that default is V2Resilient.
            return domainEvent.ServerTask.ExecutionPipeline.GetValueOrDefault() ==
                   ExecutionPipeline.V2Resilient;
        }
    }
}
