/*
 * Filters stored events by category and returns a query that is still composable, so callers can
 * add more conditions before it runs.
 */
using System.Linq;
using Octopus.Core.Model.Events;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.Events
{
    public static class EventDocumentStoreExtensionMethods
    {
        public static IQueryable<Event> ByCategory(this IReadOnlyDocumentStore<Event, string> documentStore, EventCategory category)
        {
            return documentStore.Query().Where(e => e.Category == category);
        }
    }
}
