/*
 * Returns the first related document id on an event that starts with the map's IdPrefix plus a
 * hyphen, or null when none does.
 */
using System;
using System.Linq;
using Nevermore.Mapping;

namespace Octopus.Core.Model.Events
{
    public static class EventExtensions
    {
        public static string GetRelatedDocumentOrDefault<TDocument>(this Event @event,  DocumentMap<TDocument> map)
        {
            var prefix = $"{map.IdPrefix}-";
            return @event.RelatedDocumentIds.FirstOrDefault(id => id.StartsWith(prefix));
        }

    }
}
