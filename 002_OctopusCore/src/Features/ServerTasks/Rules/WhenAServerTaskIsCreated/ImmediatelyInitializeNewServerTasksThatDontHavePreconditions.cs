using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.ServerTasks.Rules.WhenAServerTaskIsCreated
{
    /// <summary>
    /// Queues tasks without preconditions at once, while the creating request is still being
    /// handled.
    /// </summary>
    public class ImmediatelyInitializeNewServerTasksThatDontHavePreconditions : IHandleDomainEvent<ServerTaskCreatedDomainEvent>
    {
        readonly IDocumentStore<ServerTask, string> serverTaskStore;
        readonly ITaskPreconditionExecutor preconditionExecutor;

        public ImmediatelyInitializeNewServerTasksThatDontHavePreconditions(IDocumentStore<ServerTask, string> serverTaskStore, ITaskPreconditionExecutor preconditionExecutor)
        {
            this.serverTaskStore = serverTaskStore;
            this.preconditionExecutor = preconditionExecutor;
        }

        public async Task Handle(ServerTaskCreatedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            var task = domainEvent.ServerTask;
            // Only tasks still in Received are queued; any other state is left as is.
            if (task.State != ServerTaskState.New)
                return;

            // This rule is currently called when the ServerTaskCreatedDomainEvent is raised, which occurs when the HTTP request to create the ServerTask is received.
            // Because `EventuallyInitializeNewServerTasksThatHavePreconditions` is handled asynchronously and `ImmediatelyInitializeNewServerTasksThatDontHavePreconditions` is processed synchronously,
            // for tasks that don't have preconditions, we need `ImmediatelyInitializeNewServerTasksThatDontHavePreconditions` to run in exactly the same way as 
            // `EventuallyInitializeNewServerTasksThatHavePreconditions` which runs after `RequiresPreconditionChecks` returns false.
            if (await preconditionExecutor.RequiresPreconditionChecks(task, cancellationToken))
                return;
            
            task.Queue();
            // The update runs as system so the state change does not depend on the caller's
            // permissions, and without audit.
            await serverTaskStore.AsSystemRunner("Update server task state regardless of current user's permissions")
                .WithoutAuditing("Server task state changes should not be audited")
                .Update(task, cancellationToken);
        }
    }
}
