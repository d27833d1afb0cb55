/*
 * Narrows a list of events to those a given principal may view. It checks each event with a
 * permission restrictor built from the query context's type restrictions, inside the event's space
 * partition. The returned list keeps the input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;

namespace CalvaDor.Schedules.EventNotifications
{
    public class NotificationEventsFilter
    {
        public List<Event> ApplyBasedOnPrincipal(List<Event> events, IOctopusPrincipalInternal principal, IOctopusQueryExecutor queryExecutor)
        {
            var queryRestrictor = new PermissionsQueryRestrictor(queryExecutor.QueryContext.TypeRestrictionsResolver, principal);
            var modelPartitions = new ModelSpacePartitions(queryExecutor.QueryContext.AllSpacePartitions);
            
            return events.Where(e =>
            {
                // An event whose space partition cannot be found throws, ending the whole filter
                // instead of dropping that one event; the email processor catches and logs this.
                var spacePartition = modelPartitions.PartitionFor(e)
                    .SelectValueOr(v => v, overrideDefault: null);
                
                if (spacePartition == null)
                    throw new InvalidOperationException("The event's partition should always be in the current space context, but it was not");

                // The executor is passed through, so the permission check runs against the same
                // query context.
                return queryRestrictor.CanView(e, spacePartition, queryExecutor);
            }).ToList();
        }
    }
}
