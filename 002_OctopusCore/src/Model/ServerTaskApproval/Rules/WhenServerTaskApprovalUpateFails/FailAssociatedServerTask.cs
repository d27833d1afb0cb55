/*
 * Reacts to an approval that could not be refreshed by failing the server task it belongs to. It
 * loads that task, marks it failed with a message naming the change number and approval provider,
 * and writes it back. If the task no longer exists, the event is ignored and nothing is saved.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Time;

namespace Octopus.Core.Model.ServerTaskApproval.Rules.WhenServerTaskApprovalUpateFails
{
    public class FailAssociatedServerTask : IHandleDomainEvent<ApprovalUpdateFailedDomainEvent>
    {
        readonly IDocumentStore<ServerTask, string> serverTaskStore;
        private readonly IClock clock;

        public FailAssociatedServerTask(IDocumentStore<ServerTask, string> serverTaskStore, IClock clock)
        {
            this.serverTaskStore = serverTaskStore;
            this.clock = clock;
        }

        public async Task Handle(ApprovalUpdateFailedDomainEvent evt, CancellationToken cancellationToken)
        {
            var approval = evt.ServerTaskApproval;

            // Uses the locking read because the task is changed and written back below.
            var serverTask = await serverTaskStore.GetOrNullWithLockAsync(approval.ServerTaskId.Value, cancellationToken);
            if (serverTask == null)
            {
                return;
            }

            // The failure time comes from the injected clock as UTC.
            serverTask.Fail($"Failed to update the required approval '{approval.Change.Number}' from {approval.ApprovalProviderId.Value}", clock.GetUtcTime());
            await serverTaskStore.Update(serverTask, cancellationToken);
        }
    }
}
