/*
 * Reorders tag sets so that each stored tag set's SortOrder equals its position in the command's
 * id list, then stores one Modified event for the space. Handle loads the tag sets, looks up each
 * one's position with a linear IndexOf, and throws if any tag set is missing from the list. Only
 * tag sets whose order changed are written, and these writes skip auditing. The single event is
 * stored after the loop finishes.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.TagSets.MessageContracts;

namespace Octopus.Core.Features.TagSets
{
    public class SortTagSetsCommandHandler : IHandleCommand<SortTagSetsCommand, SortTagSetsResponse>
    {
        private readonly IDocumentStore<TagSet, string> tagSetStore;
        private readonly IEventStore eventStore;
        private readonly Lazy<ISpacePartition> spacePartition;
        private readonly TargetTagSetsFeatureToggle targetTagSetsFeatureToggle;

        public SortTagSetsCommandHandler(IDocumentStore<TagSet, string> tagSetStore, IEventStore eventStore, Lazy<ISpacePartition> spacePartition, TargetTagSetsFeatureToggle targetTagSetsFeatureToggle)
        {
            this.tagSetStore = tagSetStore;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
            this.targetTagSetsFeatureToggle = targetTagSetsFeatureToggle;
        }

        public async Task<SortTagSetsResponse> Handle(SortTagSetsCommand command, CancellationToken cancellationToken)
        {
            var query = tagSetStore.Query();
            // With the toggle off, target-only tag sets are left out, so they need no entry in
            // command.Ids and keep their current SortOrder.
            if (!targetTagSetsFeatureToggle.IsEnabled)
                query = query.ExcludeTargetOnlyTagSets();
            var items = query.ToList();
            foreach (var item in items)
            {
                // The position becomes the new SortOrder, so Ids ["TagSets-3", "TagSets-1"] gives
                // TagSets-1 order 1. Ids that match no loaded tag set are simply ignored.
                var sortOrder = IndexOf(command.Ids, item.Id);
                if (sortOrder < 0)
                    throw new DomainException("The sort order for one or more tag sets was not specified; an item may have been added recently by another user. Please try again.");

                // Unchanged tag sets are not written at all.
                if (item.SortOrder != sortOrder)
                {
                    item.ChangeSortOrder(sortOrder);
                    // Per-item writes skip auditing because the single summary event below records
                    // the reorder.
                    await tagSetStore.WithoutAuditing().Update(item, cancellationToken);
                }
            }

            var @event = Event.Build(EventCategory.Modified, spacePartition.Value.GetSpaceId<Event>())
                .Append("Tag sets were reordered.");
            await eventStore.StoreAsync(@event, cancellationToken);

            return new SortTagSetsResponse();
        }

        /// <summary>
        /// Ordinal string comparison. The first match wins, so a duplicated id takes its earliest
        /// position, and -1 means absent.
        /// </summary>
        private static int IndexOf(System.Collections.Generic.IReadOnlyList<string> list, string element)
        {
            for (var i = 0; i < list.Count; i++)
                if (list[i] == element)
                    return i;
            return -1;
        }
    }
}
