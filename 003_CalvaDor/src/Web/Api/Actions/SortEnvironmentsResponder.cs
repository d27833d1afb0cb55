/*
 * Reorders all deployment environments from a JSON list of environment ids in the request body.
 * The position of each id becomes that environment's SortOrder. Every environment must appear in
 * the list, and the changes are committed together with one audit event.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Responses.Negotiation;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using Octopus.Data;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class SortEnvironmentsResponder : CustomActionResponder<SortEnvironmentsResponder>
    {
        private readonly IOctopusRelationalTransaction transaction;
        private readonly IEventStore eventStore;
        private readonly ISpacePartition spacePartition;

        public SortEnvironmentsResponder(IOctopusRelationalTransaction transaction, IEventStore eventStore, ISpacePartition spacePartition)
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

            // Reads with all permissions so that every environment is checked and renumbered, not
            // only the ones the caller can see.
            foreach (var env in transaction.AsUserWithAllPermissions("this operation needs to be across ALL environments").Query<DeploymentEnvironment>().ToList())
            {
                // IndexOf gives the first position, so ids ['B','A'] set B to 0 and A to 1. Ids
                // that match no environment are ignored. A missing environment returns 400 before
                // Commit is reached.
                var sort = ids.IndexOf(env.Id);
                if (sort < 0)
                    return ErrorResponse.BadRequest("The sort order for one or more environments was not specified; an item may have been added recently by another user. Please try again.");
                // Environments already at their position are not rewritten.
                if (env.SortOrder == sort)
                    continue;

                env.SortOrder = sort;
                transaction.Update(env);
            }

            var environmentsChanged = Event.Build(EventCategory.Modified, spacePartition.GetSpaceId<Event>())
                .Append("Environments were reordered.");

            eventStore.Store(transaction.AsSystemRunner(), environmentsChanged);

            transaction.Commit();
            return Response.AsText(string.Empty).WithStatusCode(HttpStatusCode.OK);
        }
    }
}
