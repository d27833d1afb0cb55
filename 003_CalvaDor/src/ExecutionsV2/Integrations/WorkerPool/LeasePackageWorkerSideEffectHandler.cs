/*
 * Handles a lease-package-worker side effect on the low-DB-usage endpoint. It asks the worker
 * leaser for a result event, collects log lines written during leasing into a remote task log, and
 * publishes the event. If the event can carry task logs, those lines are appended to it first.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.ExecutionsV2.Integrations.TaskLogs;
using CalvaDor.ExecutionsV2.Integrations.WorkerPool.WorkerLeaser;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.WorkerLeasing;
using NServiceBus;
using Serilog;

namespace CalvaDor.ExecutionsV2.Integrations.WorkerPool;

[Endpoint("LowDbUsageExecutionsEndpoint")]
public class LeasePackageWorkerSideEffectHandler : IHandleSideEffect<LeasePackageWorkerSideEffect>
{
    readonly WorkerLeaserForSideEffects workerLeaserForSideEffects;

    public LeasePackageWorkerSideEffectHandler(
        WorkerLeaserForSideEffects workerLeaserForSideEffects)
    {
        this.workerLeaserForSideEffects = workerLeaserForSideEffects;
    }

    public async Task Handle(LeasePackageWorkerSideEffect message, NServiceBus.IMessageHandlerContext context)
    {
        // The activity links to the incoming message headers and is disposed when the handler
        // returns, after publishing.
        using var deploymentActivity = ProcessExecutionActivitySource.StartNewActivityAndLinkToActivityCurrent(context.MessageHeaders, $"Handle {nameof(LeasePackageWorkerSideEffect)}");
        var taskLog = new RemoteTaskLog(message.TaskLogCorrelationId.Value);

        var resultEvent = await workerLeaserForSideEffects.LeasePackageWorker(message, taskLog, context.CancellationToken);
        // Results that cannot carry logs are published as they are, and their buffered log lines
        // are not attached.
        if (resultEvent is IEventWithTaskLogs eventWithTaskLogs)
        {
            eventWithTaskLogs.TaskLogs.AddRange(taskLog.FlushToDtos());
        }

        await context.Publish(resultEvent);
    }
}
