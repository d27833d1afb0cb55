/*
 * Handles the event for a process execution that failed to initialize by marking its server task
 * as failed. It opens the same pair of tracing activities as the completion handler, then resolves
 * the server task through the stored process execution record. If the server task cannot be found,
 * it logs at verbose level and returns without throwing, so the message counts as handled and
 * nothing changes. Otherwise the task is failed with the event's reason and completion time and
 * then saved.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.ServerTaskProcessExecutions.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTaskProcessExecutions;
using Octopus.Core.Persistence;
using Octopus.Core.Infrastructure.ServiceBus;
using Serilog;

namespace Octopus.Core.ExecutionsV2.AntiCorruptionLayer.ExecutionsToCore.WhenAProcessExecutionFailsToInitialize
{
    [Endpoint("CoreEndpoint")]
    public class FailServerTask : IHandleMessages<CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ProcessExecutionFailedInitializationServiceBusEvent>
    {
        private readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore;
        private readonly ILogger logger;

        public FailServerTask(IDocumentStore<ServerTask, string> serverTaskDocumentStore, IReadOnlyDocumentStore<ServerTaskProcessExecution, ServerTaskProcessExecutionId> serverTaskProcessExecutionDocumentStore, ILogger logger)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.serverTaskProcessExecutionDocumentStore = serverTaskProcessExecutionDocumentStore;
            this.logger = logger;
        }

        public async Task Handle(CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.ProcessExecutionFailedInitializationServiceBusEvent fact, IMessageHandlerContext context)
        {
            using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle ProcessExecutionFailedInitializationServiceBusEvent");
            using var activity = ProcessExecutionActivitySource.StartNewRootActivity(
                context.MessageHeaders.GetValueOrDefault("ProcessExecutionTraceId"),
                context.MessageHeaders.GetValueOrDefault("ProcessExecutionSpanId"),
                fact.CreatedAt,
                fact.ProcessExecutionId,
                fact.ServerTaskId,
                Model.ServerTasks.ExecutionPipeline.V2Resilient);

            // The process execution record supplies the server task id; this result is used
            // without a null check.
            var serverTaskProcessExecution = await serverTaskProcessExecutionDocumentStore.Find(fact.ProcessExecutionId, context.CancellationToken);
            var serverTask = await serverTaskDocumentStore.GetOrNullAsync(serverTaskProcessExecution.ServerTaskId.Value, context.CancellationToken);

            // A missing server task is tolerated: the handler logs and returns instead of
            // throwing.
            if (serverTask == null)
            {
                logger.Verbose("Could not fail ServerTask {ServerTask} because it could not be found.", fact.ServerTaskId);
                return;
            }

            // Fail takes the event's failure reason and its completion time as a DateTimeOffset;
            // Update then persists the modified task.
            serverTask.Fail(fact.FailureReason, fact.CompletedAt.ToDateTimeOffset());
            await serverTaskDocumentStore.Update(serverTask, context.CancellationToken);
        }
    }
}
