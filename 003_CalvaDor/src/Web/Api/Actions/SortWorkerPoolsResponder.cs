/*
 * Reorders worker pools from a JSON list of ids, where the position of each id becomes that pool's
 * SortOrder. Unlike the other sort responders, it opens its own transaction from the relational
 * store. That transaction is disposed on every return path, so binding, updates, the audit event
 * and the commit all happen inside one using block.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Responses.Negotiation;
using Nevermore;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SortWorkerPoolsResponder : CustomActionResponder<SortWorkerPoolsResponder>
    {
        private readonly IOctopusRelationalStore relationalStore;
        private readonly IEventStore eventStore;
        private readonly ISpacePartition spacePartition;

        public SortWorkerPoolsResponder(IOctopusRelationalStore relationalStore, IEventStore eventStore, ISpacePartition spacePartition)
        {
            this.relationalStore = relationalStore;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission { get; } = Permission.None;

        protected override Response Execute()
        {
            // The transaction is named after this method and marked retriable for delete and
            // select operations.
            using (var transaction = relationalStore.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, "SortWorkerPoolsResponder.Execute"))
            {
                var sortedIds = this.Bind<List<string>>();
                if (sortedIds.None())
                    return ErrorResponse.BadRequest("No request body was supplied");

                var ids = sortedIds.Value!;

                foreach (var wp in transaction.Query<WorkerPool>().ToList())
                {
                    // With ids ['P2','P1'], P2 gets 0 and P1 gets 1. A pool missing from the list
                    // returns 400 and leaves the block before Commit.
                    var sort = ids.IndexOf(wp.Id);
                    if (sort < 0)
                        return ErrorResponse.BadRequest("The sort order for one or more worker pools was not specified; an item may have been added recently by another user. Please try again.");
                    if (wp.SortOrder == sort)
                        continue;

                    wp.SortOrder = sort;
                    transaction.Update(wp);
                }

                var workerPoolsChanged = Event
                    .Build(EventCategory.Modified, spacePartition.GetSpaceId<WorkerPool>())
                    .Append("WorkerPools were reordered.");

                eventStore.Store(transaction.AsSystemRunner(), workerPoolsChanged);

                transaction.Commit();
                return Response.AsText(string.Empty).WithStatusCode(HttpStatusCode.OK);
            }
        }
    }
}
