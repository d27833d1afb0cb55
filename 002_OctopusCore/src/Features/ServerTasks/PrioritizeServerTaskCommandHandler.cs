/*
 * Moves a server task to the front of the queue by raising its weight above every task currently
 * queued. The task is loaded with GetWithLockAsync, given the new weight and saved, and the move
 * is logged with the task id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.ServerTasks
{
    public class PrioritizeServerTaskCommandHandler : IHandleCommand<PrioritizeServerTaskCommand, PrioritizeServerTaskResponse>
    {
        readonly IDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IClock clock;
        readonly ILogger logger;

        public PrioritizeServerTaskCommandHandler(IDocumentStore<ServerTask, string> serverTaskDocumentStore, IClock clock, ILogger logger)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.clock = clock;
            this.logger = logger;
        }

        public async Task<PrioritizeServerTaskResponse> Handle(PrioritizeServerTaskCommand command, CancellationToken cancellationToken)
        {
            var task = await serverTaskDocumentStore.GetWithLockAsync(command.Id.Value, cancellationToken);

            // The new weight is the larger of the heaviest queued task's weight plus one and
            // MoveToTopTask plus one; with no queued tasks the first term is 0 + 1. For example, a
            // heaviest queued weight of 7 gives 8, which wins only if MoveToTopTask is below 7.
            var highestPriority = Math.Max((serverTaskDocumentStore.Query()
                                                .Where(t => t.State == ServerTaskState.Queued)
                                                .OrderByDescending(t => t.Weight)
                                                .FirstOrDefault()?.Weight.Value ?? 0) + 1,
                TaskWeights.MoveToTopTask.Value + 1);

            // Only the weight changes here; the task's state and queue time are left as they were.
            task.ChangePriority(new ServerTaskWeight(highestPriority));
            await serverTaskDocumentStore.Update(task, cancellationToken);

            logger.Information("Server task {TaskId} with has been moved to the top of the queue", task.Id);

            return new PrioritizeServerTaskResponse();
        }
    }
}
