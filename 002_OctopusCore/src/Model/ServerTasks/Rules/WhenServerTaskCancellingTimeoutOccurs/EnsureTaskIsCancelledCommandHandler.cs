/*
 * Handles the delayed command that forces a server task out of Cancelling. It loads the task and
 * ignores it if it is missing or no longer cancelling. Otherwise it logs a monitorable warning and
 * marks the task cancelled at the command's recorded time.
 */
using System.Threading.Tasks;
using NServiceBus;
using CalvaDor.MessageContracts.Features.ServerTasks;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.MessageContracts.ServiceBus;
using Octopus.Core.Persistence;
using Serilog;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Model.ServerTasks.Rules.WhenServerTaskCancellingTimeoutOccurs;

[Endpoint("CoreEndpoint")]
public class EnsureTaskIsCancelledCommandHandler : IHandleMessages<EnsureTaskIsCancelledCommand>
{
    readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
    readonly ILogger logger;

    public EnsureTaskIsCancelledCommandHandler(IDocumentStore<ServerTask, string> serverTaskDocumentStore,
        ILogger logger)
    {
        this.serverTaskDocumentStore = serverTaskDocumentStore;
        this.logger = logger;
    }

    public async Task Handle(EnsureTaskIsCancelledCommand message, IMessageHandlerContext context)
    {
        // Starts a tracing activity linked to the one carried in the message headers; it is
        // disposed when the handler returns.
        using var deploymentActivity =
            Octopus.Core.ExecutionsV2.ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(
                context.MessageHeaders, "Handle EnsureTaskIsCancelledCommand");
        var serverTask = await serverTaskDocumentStore.GetOrNullAsync(message.ServerTaskId.Value, context.CancellationToken);

        if (serverTask == null)
        {
            logger.Warning("Couldn't cancel server task {ServerTask} as it could not be found.", message.ServerTaskId);
            return;
        }

        if (serverTask.State != ServerTaskState.Cancelling)
        {
            // We may have been notified in another another path that this task has been cancelled, in that case we don't need to do anything here
            return;
        }

        // The warning is tagged with LogMessageKeys.ServerTaskCancellingTimeout so this case can
        // be monitored on its own.
        logger.WithTheAbilityToEnableMonitoringFor(LogMessageKeys.ServerTaskCancellingTimeout).Warning(
            "Server task {ServerTask} did not cancel in time, marking the task as cancelled however scripts and other aspects of the process may continue to run.",
            message.ServerTaskId);

        // The cancellation time is the instant captured when the timeout was raised, not the
        // delivery time, and the task is saved straight after.
        serverTask.Cancel(false, message.CancelledTime.ToDateTimeOffset());
        await serverTaskDocumentStore.Update(serverTask, context.CancellationToken);
    }
}
