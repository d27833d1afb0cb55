/*
 * Handles the event for a cancelled process execution by moving its server task from Cancelling to
 * Canceled. The server task is found through the stored process execution record. The handler
 * returns without a change when the task is missing, already Canceled, or in any state other than
 * Cancelling, so a repeated delivery leaves an already canceled task as it is. The cancellation
 * time comes from the injected clock, not from the event.
 */
using System;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTaskProcessExecutions;
using Octopus.Core.Persistence;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using Serilog;
using NodaTime;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionIsCancelled
{
    [Endpoint("CoreEndpoint")]
    public class CancelServerTask : IHandleMessages<ProcessExecutionCancelledServiceBusEvent>
    {
        private readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore;
        private readonly ILogger logger;
        private readonly IClock clock;

        public CancelServerTask(IDocumentStore<ServerTask, string> serverTaskDocumentStore, ILogger logger, IClock clock, IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.serverTaskProcessExecutionDocumentStore = serverTaskProcessExecutionDocumentStore;
            this.logger = logger;
            this.clock = clock;
        }

        public async Task Handle(ProcessExecutionCancelledServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ProcessExecutionCancelledServiceBusEvent");

            // The server task id comes from the process execution record, and that result is used
            // without a null check.
            var serverTaskProcessExecution = await serverTaskProcessExecutionDocumentStore.Find(fact.ProcessExecutionId, context.CancellationToken);
            var serverTaskId = serverTaskProcessExecution.ServerTaskId;
            var serverTask = await serverTaskDocumentStore.GetOrNullAsync(serverTaskId.Value, context.CancellationToken);

            if (serverTask == null)
            {
                logger.Verbose("Could not complete ServerTask {ServerTask} because it could not be found.", serverTaskId);
                return;
            }

            // An already canceled task is logged and left alone, so a repeated delivery does
            // nothing.
            if (serverTask.State == ServerTaskState.Canceled)
            {
                logger.Verbose("Server task {ServerTask} was already canceled", serverTaskId);
                return;
            }

            // Only a task in Cancelling is moved on; for example, a task in any other state
            // returns here silently, without a log entry.
            if (serverTask.State != ServerTaskState.Cancelling)
            {
                return;
            }

            // The current instant from the clock is the time stamp; Update then persists the new
            // state.
            serverTask.Cancel(false, clock.GetCurrentInstant().ToDateTimeOffset(), null);
            await serverTaskDocumentStore.Update(serverTask, context.CancellationToken);
        }
    }
}
