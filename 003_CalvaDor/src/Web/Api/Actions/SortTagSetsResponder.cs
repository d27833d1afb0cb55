/*
 * Reorders tag sets from a JSON list of ids in the request body. The position of each id in the
 * list becomes that tag set's new SortOrder, and the handler then records one audit event and
 * commits.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Responses.Negotiation;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.TagSets;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SortTagSetsResponder : CustomActionResponder<SortTagSetsResponder>
    {
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly ISpacePartition spacePartition;

        public SortTagSetsResponder(IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.transaction = transaction;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.Public;

        protected override Response Execute()
        {
            var sortedIds = this.Bind<List<string>>();
            if (sortedIds.None())
                return ErrorResponse.BadRequest("No request body was supplied");

            var ids = sortedIds.Value!;

            // Unlike the environment sort, tag sets are read through the transaction as it is, so
            // only the tag sets this query returns must appear in the list.
            foreach (var ts in transaction.Query<TagSet>().ToList())
            {
                // Position comes from the first occurrence of the id: with ids ['X','Y'], X gets 0
                // and Y gets 1. Extra ids are ignored. An unlisted tag set returns 400 before
                // Commit and skips the remaining updates.
                var sort = ids.IndexOf(ts.Id);
                if (sort < 0)
                    return ErrorResponse.BadRequest("The sort order for one or more tag sets was not specified; an item may have been added recently by another user. Please try again.");
                // Tag sets whose order is unchanged are not written.
                if (ts.SortOrder == sort)
                    continue;

                ts.SortOrder = sort;
                transaction.Update(ts);
            }

            var tagSetsChanged = Event.Build(EventCategory.Modified, spacePartition.GetSpaceId<Event>())
                .Append("Tag sets were reordered.");

            eventStore.Store(transaction.AsSystemRunner(), tagSetsChanged);

            transaction.Commit();
            return Response.AsText(string.Empty).WithStatusCode(HttpStatusCode.OK);
        }
    }
}
