/*
 * Adds helpers to EventCategory that read the enum member's attributes. They give a display name,
 * test whether the category applies to a document type name, and test whether it is a create,
 * modify or delete event.
 */
using System;
using System.Linq;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Events
{
    public static class EventCategoryExtensions
    {
        /// <summary>
        /// Falls back to the enum member's own name when it has no FriendlyName attribute.
        /// </summary>
        public static string ToFriendlyString(this EventCategory me) => me.GetAttributeOfType<FriendlyName>()?.Name ?? me.ToString();

        public static bool AppliesTo(this EventCategory me, string typeName)
        {
            // A blank type name means there is no filter, so every category matches.
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return true;
            }

            var attribute = me.GetAttributeOfType<AppliesTo>();
            // A category without an AppliesTo attribute matches only the blank filter above.
            if (attribute == null)
            {
                return false;
            }

            var allowed = attribute.DocumentTypes;
            // Compares the short Name of each allowed type using ordinal, case-sensitive equality.
            return allowed.Any(t => string.Equals(t.Name, typeName));
        }

        public static readonly System.Collections.Generic.IReadOnlyCollection<EventCategory> DocumentModificationEvents = new[]
        {
            EventCategory.Created, EventCategory.Modified, EventCategory.Deleted
        };

        public static bool IsDocumentModificationEvent(this EventCategory category)
        {
            return DocumentModificationEvents.Contains(category);
        }

        public static bool IsDelete(this EventCategory category)
        {
            return category == EventCategory.Deleted;
        }
    }
}
