/*
 * Attributes placed on EventCategory enum fields record category groupings, a display name and the
 * document types a category applies to. Extension methods read these attributes to answer display
 * and filtering questions. Friendly names are resolved once per category and kept in a dictionary
 * shared by all threads under a lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Events
{
    /// <summary>
    /// Lets an enum field name a set of other categories it stands for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class EventCategories : System.Attribute
    {
        public EventCategories(params EventCategory[] eventCategories)
        {
            Categories = eventCategories;
        }

        public EventCategory[] Categories { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    sealed class FriendlyName : System.Attribute
    {
        public FriendlyName(string name)
        {
            Name = name;
        }

        public string Name { get; }

    }
    
    /// <summary>
    /// Lists the document types a category is meant for; AppliesTo matches against these types'
    /// simple names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    sealed class AppliesTo : System.Attribute
    {
        public AppliesTo(params Type[] documentTypes)
        {
            DocumentTypes = documentTypes;
        }

        public Type[] DocumentTypes { get; }
    }

    public static class EventCategoryExtensionMethods
    {
        public static readonly IReadOnlyCollection<EventCategory> DocumentModificationEvents =
        [
            EventCategory.Created,
            EventCategory.Modified,
            EventCategory.Deleted
        ];

        /// <summary>
        /// Shared by all callers, so every read and write happens inside the lock in
        /// ToFriendlyString.
        /// </summary>
        private static readonly Dictionary<EventCategory, string> friendlyStringCache = [];
        
        /// <summary>
        /// Finds the enum friendly name, falls back to ToString of standard Enum  
        /// </summary>
        public static string ToFriendlyString(this EventCategory me)
        {
            lock (friendlyStringCache)
            {
                if (!friendlyStringCache.TryGetValue(me, out var result))
                {
                    // Without a FriendlyName attribute the enum's own ToString is cached instead.
                    result = me.GetAttributeOfType<FriendlyName>()?.Name ?? me.ToString();
                    friendlyStringCache[me] = result;
                }

                return result;
            }
        }

        /// <summary>
        /// A blank or whitespace typeName matches every category. A category without AppliesTo
        /// matches no named type. Otherwise the match is an ordinal, case-sensitive comparison on
        /// Type.Name, so "Project" matches a type called Project in any namespace.
        /// </summary>
        public static bool AppliesTo(this EventCategory me, string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return true;

            var applies = me.GetAttributeOfType<AppliesTo>();

            if (applies is null) return false;

            return applies.DocumentTypes.Any(t => string.Equals(t.Name, typeName));
        }

        /// <summary>
        /// True only for Created, Modified and Deleted.
        /// </summary>
        public static bool IsDocumentModificationEvent(this EventCategory category)
            => DocumentModificationEvents.Contains(category);

        public static bool IsDelete(this EventCategory category) => category == EventCategory.Deleted;
    }
}
