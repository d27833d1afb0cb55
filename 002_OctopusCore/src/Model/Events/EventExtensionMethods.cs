/*
 * Returns the first related document id of the event that starts with T's key prefix (derived from
 * T's table name) plus a hyphen, or null when none matches.
 */
using System;
using System.Linq;
using Octopus.Core.RelationalStorage.Converters;
using Octopus.Core.Persistence;
using Octopus.Data.Model;

namespace Octopus.Core.Model.Events
{
    public static class EventExtensionMethods
    {
        public static string GetRelatedDocumentOrDefault<T>(this Event @event) where T : IId<object>
        {
            var prefix = KeyCreation.GetPrefixFor<T>(new TableNameProvider().GetTableNameFor<T>()) + "-";
            var result = @event.RelatedDocumentIds.FirstOrDefault(id => id.StartsWith(prefix));
            return result;
        }    
    }
    
}
