/*
 * Reorders all custom fields to match the list of Ids in a sort command, where each field's new
 * SortOrder is its position in that list. Every stored field must appear in the list, or a
 * DomainException is thrown; Ids in the list that match no stored field are ignored. Only fields
 * whose position changed are written, without auditing. A single Modified event for the space then
 * records the reorder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.CustomFields.MessageContracts;
using Octopus.Core.Model.CustomFields;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.CustomFields;

namespace Octopus.Core.Features.CustomFields
{
    public class SortCustomFieldsCommandHandler : IHandleCommand<SortCustomFieldsCommand, SortCustomFieldsResponse>
    {
        private readonly IDocumentStore<CustomField, CustomFieldId> customFieldStore;
        private readonly IEventStore eventStore;
        private readonly Lazy<ISpacePartition> spacePartition;

        public SortCustomFieldsCommandHandler(
            IDocumentStore<CustomField, CustomFieldId> customFieldStore,
            IEventStore eventStore,
            Lazy<ISpacePartition> spacePartition)
        {
            this.customFieldStore = customFieldStore;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }

        public async Task<SortCustomFieldsResponse> Handle(SortCustomFieldsCommand command, CancellationToken cancellationToken)
        {
            var list = customFieldStore.Query().ToList();

            foreach (var item in list)
            {
                // For command Ids B, A, C, the field with Id A gets SortOrder 1.
                var index = IndexOf(command.Ids, item.Id);

                if (index < 0)
                {
                    throw new DomainException("The sort order for one or more custom fields was not specified; an item may have been added recently by another user. Please try again.");
                }

                if (item.SortOrder != index)
                {
                    item.ChangeSortOrder(index);
                    // Each write skips auditing; the one event stored after the loop stands for
                    // the whole reorder.
                    await customFieldStore.WithoutAuditing().Update(item, cancellationToken);
                }
            }

            var builder = Event.Build(EventCategory.Modified, spacePartition.Value.GetSpaceId<Event>()).Append("Custom Fields were reordered.");
            await eventStore.StoreAsync(builder, cancellationToken);

            return new SortCustomFieldsResponse();
        }

        /// <summary>
        /// Linear search using ==. It returns the first matching position, or -1 when the element
        /// is absent, which the caller treats as a field with no specified order.
        /// </summary>
        static int IndexOf(IReadOnlyList<CustomFieldId> list, CustomFieldId element)
        {
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] == element) return i;
            }
            return -1;
        }
    }
}
