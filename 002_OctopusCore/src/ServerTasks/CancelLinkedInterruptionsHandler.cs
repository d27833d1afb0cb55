/*
 * Responds to both the cancelling and the cancelled domain events for a server task by resolving
 * that task's pending interruptions. Manual interventions get a failing guidance value and a
 * cancellation note written into their form. Every pending interruption is then submitted and
 * saved back to the store.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Forms;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.ServerTasks;
using InterruptionType = Octopus.Core.Resources.InterruptionType;

namespace Octopus.Core.ServerTasks
{
    public class CancelLinkedInterruptionsHandler : IHandleDomainEvent<ServerTaskCancelledDomainEvent>, IHandleDomainEvent<ServerTaskCancellingDomainEvent>
    {
        private readonly IDocumentStore<Interruption, string> interruptionStore;

        public CancelLinkedInterruptionsHandler(IDocumentStore<Interruption, string> interruptionStore)
        {
            // The store is kept in its AsSystemRunner() form, so every query and update below goes
            // through that form.
            this.interruptionStore = interruptionStore.AsSystemRunner();
        }

        public async Task Handle(ServerTaskCancelledDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await CancelLinkedInterruptions(domainEvent.ServerTask, cancellationToken);
        }

        public async Task Handle(ServerTaskCancellingDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            await CancelLinkedInterruptions(domainEvent.ServerTask, cancellationToken);
        }

        public async Task CancelLinkedInterruptions(ServerTask task, CancellationToken cancellationToken)
        {
            // Only Pending interruptions of this task are loaded, so ones that are already
            // resolved are not submitted again.
            var interruptions = await interruptionStore.Query()
                .Where(x => x.TaskId == task.Id && x.Status == InterruptionStatus.Pending)
                .ToListAsync(cancellationToken);

            foreach (var interruption in interruptions)
            {
                // Other interruption types are submitted with their form left as it is.
                if (interruption.Type == InterruptionType.ManualIntervention)
                {
                    interruption.Form.SetValue("Guidance", "Fail");
                    interruption.Form.SetValue("Instructions", "The task has been canceled.");
                }

                interruption.Submit();
                await interruptionStore.Update(interruption, cancellationToken);
            }
        }
    }
}
