/*
 * Handles an EnsureTaskIsCancelledCommand by forcing a server task that is still in the Cancelling
 * state to count as cancelled. The handler loads the task from the document store. It logs a
 * warning and stops if the task is missing, and does nothing if the task has left Cancelling.
 * Otherwise it logs a monitored warning, calls Cancel with the command's cancelled time and writes
 * the task back. All of this runs inside a tracing activity linked to the incoming message
 * headers.
 */
using NServiceBus;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Model.ServerTasks.Rules.WhenServerTaskCancellingTimeoutOccurs
{
    [Endpoint("CoreEndpoint")]
    public class TheServerTaskIsCancelled : IHandleMessages<EnsureTaskIsCancelledCommand>
    {
        private readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        private readonly ILogger logger;

        public TheServerTaskIsCancelled(IDocumentStore<ServerTask, string> serverTaskDocumentStore, ILogger logger)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.logger = logger;
        }

        public async Task Handle(EnsureTaskIsCancelledCommand message, IMessageHandlerContext context)
        {
            using (var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, "Handle EnsureTaskIsCancelledCommand"))
            {
                var document = await serverTaskDocumentStore.GetOrNullAsync(message.ServerTaskId.Value, context.CancellationToken);

                if (document is null)
                {
                    logger.Warning("Couldn't cancel server task {ServerTask} as it could not be found.", message.ServerTaskId);
                    return;
                }

                // Any state other than Cancelling leaves nothing to force, so the command is
                // ignored and the task is not written.
                if (document.State != ServerTaskState.Cancelling)
                    return;

                logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ServerTaskCancellingTimeout).Warning("Server task {ServerTask} did not cancel in time, marking the task as cancelled however scripts and other aspects of the process may continue to run.", message.ServerTaskId);
                // The overall request to cancel for this task did not complete in time, mark the task as cancelled.
                document.Cancel(false, message.CancelledTime.ToDateTimeOffset());
                // Persists the forced cancellation; without this update the change made by Cancel
                // stays in memory only.
                await serverTaskDocumentStore.Update(document, context.CancellationToken);
            }
        }
    }
}
