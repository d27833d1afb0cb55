/*
 * When an interruption is submitted, releases the interruptions it links to once nothing else
 * still holds them. It loads the linked interruptions and checks whether any other pending
 * interruption links to one of them. If none does, it submits and saves each linked interruption
 * that is still pending. All store access goes through the system-runner view taken in the
 * constructor.
 */
using System.Threading;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace Octopus.Core.Model.ServerTasks
{
    public class UpdateLinkedInterruptionsHandler : IHandleDomainEvent<InterruptionSubmittedDomainEvent>
    {
        readonly IDocumentStore<Interruption, string> interruptionStore;

        public UpdateLinkedInterruptionsHandler(IDocumentStore<Interruption, string> interruptionStore)
        {
            this.interruptionStore = interruptionStore.AsSystemRunner();
        }

        public async Task Handle(InterruptionSubmittedDomainEvent domainEvent, CancellationToken cancellationToken)
        {
            var interruption = domainEvent.Interruption;
            await UpdateLinkedInterruptions(interruption, cancellationToken);
        }

        public async Task UpdateLinkedInterruptions(Interruption interruption, CancellationToken cancellationToken)
        {
            // With no links there is nothing to release, and the query is skipped entirely.
            if (interruption.LinkedInterruptionIds.Any())
            {
                var linkedInterruptionIds = interruption.LinkedInterruptionIds;

                var linkedInterruptions =
                    await interruptionStore
                        .Query()
                        .Where(i => linkedInterruptionIds.Contains(i.Id))
                        .ToListAsync(cancellationToken);

                // Example: A and B both link to C. Submitting A while B is still pending leaves C
                // alone; submitting B once A is no longer pending submits C.
                if (!await AnySiblingInterruptionsStillPending(interruption, linkedInterruptions, cancellationToken))
                    // All the interruptions that were waiting on this are done, so time to submit them
                    foreach (var linkedInterruption in linkedInterruptions)
                        if (linkedInterruption.IsPending)
                        {
                            linkedInterruption.Submit();
                            await interruptionStore.Update(linkedInterruption, cancellationToken);
                        }
            }
        }

        async Task<bool> AnySiblingInterruptionsStillPending(
            Interruption interruption,
            List<Interruption> linkedInterruptions,
            CancellationToken cancellationToken)
        {
            // Loads every pending interruption and filters in memory. A sibling is any pending
            // interruption, other than the submitted one, that links to at least one of the loaded
            // linked interruptions.
            return (await interruptionStore
                    .AsReadOnly()
                    .Query()
                    .Where(i => i.Status == InterruptionStatus.Pending)
                    .ToListAsync(cancellationToken))
                .Where(x => x.LinkedInterruptionIds.Any(linkedInterruptionId => linkedInterruptions.Any(y => y.Id == linkedInterruptionId)))
                .Where(x => x.Id != interruption.Id)
                .Any();
        }
    }
}
