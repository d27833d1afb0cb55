/*
 * Starts the server task that sends one support request, and returns the new task's id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.SupportRequests;

namespace Octopus.Core.Features.SupportRequests;

public class SendSupportRequestTaskService(
    IServerTaskFactory serverTaskFactory,
    IDocumentStore<ServerTask, string> serverTaskStore,
    IServerTaskCleaner serverTaskCleaner,
    IBlockingThreadCoordinator blockingThreadCoordinator) : ISendSupportRequestTaskService
{
    public async Task<string> StartTask(SupportRequestId supportRequestId, CancellationToken cancellationToken)
    {
        var serverTask = await serverTaskFactory.SendSupportRequest(supportRequestId, cancellationToken);
        // The task is stored under the system runner without auditing, before cleanup and the
        // pulse.
        await serverTaskStore.AsSystemRunner().WithoutAuditing().Add(serverTask, cancellationToken);
        await serverTaskCleaner.PerformCleanup("SendSupportRequest", cancellationToken);
        // The pulse comes after the task is stored, so a queue worker woken by it can find the new
        // task.
        blockingThreadCoordinator.Pulse("ServerTaskQueue");
        return serverTask.Id;
    }
}
