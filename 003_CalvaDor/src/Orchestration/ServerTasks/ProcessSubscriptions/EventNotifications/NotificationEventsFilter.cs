/*
 * Keeps only the events a given principal may view, using the event access checker of a query
 * executor scoped to that principal. Input order is kept, and an empty input gives an empty list.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;

public class NotificationEventsFilter
{
    public List<Event> ApplyBasedOnPrincipal(List<Event> events, IOctopusPrincipalInternal principal, IOctopusQueryExecutor queryExecutor)
    {
        var accessChecker = queryExecutor.As(principal).GetAccessChecker<Event>();
        var restrictedEvents = events
            .Where(e => accessChecker.CanView(e).IsAllowed)
            .ToList();

        return restrictedEvents;
    }
}
