/*
 * Assigns the current principal as the responsible user of one interruption and saves it with a
 * Modified event. When that interruption reports a link, pending interruptions in the same space
 * and environment are queried, the link graph is walked from it, and each unowned interruption
 * found is assigned and saved the same way. The response is the principal's user record as a
 * UserResource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Features.Users.Mapping;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Security;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Interruptions;

public class TakeResponsibilityForInterruptionCommandHandler : IHandleCommand<TakeResponsibilityForInterruptionCommand, TakeResponsibilityForInterruptionResponse>
{
    readonly IOctopusPrincipalProvider principalProvider;
    readonly IDocumentStore<Interruption, string> interruptionStore;
    readonly IReadOnlyDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userStore;
    readonly ICreateUserResourceFromUser userResourceCreator;
    readonly IEventStore eventStore;
    readonly Lazy<ISpacePartition> spacePartition;

    public TakeResponsibilityForInterruptionCommandHandler(
        IOctopusPrincipalProvider principalProvider,
        IDocumentStore<Interruption, string> interruptionStore,
        IReadOnlyDocumentStore<User, CalvaDor.MessageContracts.Features.Users.UserId> userStore,
        ICreateUserResourceFromUser userResourceCreator,
        IEventStore eventStore,
        Lazy<ISpacePartition> spacePartition)
    {
        this.principalProvider = principalProvider;
        this.interruptionStore = interruptionStore;
        this.userStore = userStore;
        this.userResourceCreator = userResourceCreator;
        this.eventStore = eventStore;
        this.spacePartition = spacePartition;
    }

    public async Task<TakeResponsibilityForInterruptionResponse> Handle(TakeResponsibilityForInterruptionCommand command, CancellationToken cancellationToken)
    {
        // Loads by id alone, and command.SpaceId only scopes the linked query below.
        var interruption = await interruptionStore.GetAsync(command.Id, cancellationToken);

        interruption.ChangeResponsibleUserId(principalProvider.UserId.Value);
        await RaiseEventAndUpdateInterruption(interruption, cancellationToken);

        if (interruption.IsLinkedToOtherInterruption)
        {
            // Non-pending interruptions and those in another space or environment are never
            // reached by the walk, so they keep their owner.
            var allPendingInterruptions = await interruptionStore
                .Query()
                .Where(z => z.Status == InterruptionStatus.Pending && z.SpaceId == command.SpaceId && z.EnvironmentId == interruption.EnvironmentId)
                .ToListAsync(cancellationToken);

            var allLinkedPendingInterruptions = GetLinkedInterruptionsRecursively(interruption.Id, allPendingInterruptions);

            foreach (var linkedPendingInterruption in allLinkedPendingInterruptions)
            {
                // Each linked interruption gets its own event and update, in traversal order.
                linkedPendingInterruption.ChangeResponsibleUserId(principalProvider.UserId.Value);

                await RaiseEventAndUpdateInterruption(linkedPendingInterruption, cancellationToken);
            }
        }

        // Loaded from the principal's id, so the response describes the caller.
        var responsibleUser = await userStore.GetAsync(principalProvider.UserId, cancellationToken);

        return new TakeResponsibilityForInterruptionResponse(userResourceCreator.Create(responsibleUser));

        [SuppressMessage("ReSharper", "BFA014")]
        static List<Interruption> GetLinkedInterruptionsRecursively(string parentInterruptionId, List<Interruption> allInterruptions)
        {
            var result = new List<Interruption>();

            var linkedInterruptions = allInterruptions
                .Where(z => z.LinkedInterruptionIds.Contains(parentInterruptionId))
                .Where(childInterruption => childInterruption.ResponsibleUserId.IsNullOrEmpty())
                .ToList();

            result.AddRange(linkedInterruptions);

            if (!linkedInterruptions.Any()) return result;

            // Each level passes down a pool without its own matches. Because the pool shrinks by
            // at least one per level, the recursion ends even on cyclic links.
            var remainingInterruptions = allInterruptions.Except(linkedInterruptions).ToList();

            foreach (var childInterruption in linkedInterruptions)
            {
                var descendants = GetLinkedInterruptionsRecursively(childInterruption.Id, remainingInterruptions);
                result.AddRange(descendants);
                // Dropping the collected descendants stops a later sibling from returning them
                // again.
                remainingInterruptions = remainingInterruptions.Except(descendants).ToList();
            }

            return result;
        }
    }

    /// <summary>
    /// Stores the event before the document update, so a failed update leaves the event written
    /// without the change. The event takes its space id from the lazily resolved partition rather
    /// than from the command.
    /// </summary>
    async Task RaiseEventAndUpdateInterruption(Interruption interruption, CancellationToken cancellationToken)
    {
        await eventStore.StoreAsync(
            Event.Build(EventCategory.Modified, spacePartition.Value.GetSpaceId())
                .Append("Took responsibility for interruption ")
                .AppendReference(interruption.Title, interruption.Id)
                .AlsoRelatesTo(interruption.RelatedDocumentIds)
                .ForModel(interruption),
            cancellationToken);

        await interruptionStore.WithoutAuditing().Update(interruption, cancellationToken);
    }
}
