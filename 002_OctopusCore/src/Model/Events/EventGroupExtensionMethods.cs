/*
 * Reads attributes on EventGroup values: a display name that falls back to ToString, and the event
 * categories used to test whether a group applies to a given type name.
 */
using System.Linq;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Events
{
    public static class EventGroupExtensionMethods
    {
        public static string ToFriendlyString(this EventGroup me)
        {
            return me.GetAttributeOfType<FriendlyName>()?.Name ?? me.ToString();
        }

        public static bool AppliesTo(this EventGroup me, string typeName)
        {
            // Typename can be blank when we're building the list of all available types.
            if (string.IsNullOrWhiteSpace(typeName))
                return true;

            var categoriesAttribute = me.GetAttributeOfType<EventCategories>();
            // A group without an EventCategories attribute matches no named type, only the
            // blank-name case above.
            if (categoriesAttribute == null)
                return false;

            return categoriesAttribute.Categories.Any(category => category.AppliesTo(typeName));
        }

        public static System.Collections.Generic.IEnumerable<EventCategory> GetCategories(this EventGroup group)
        {
            return group.GetAttributeOfType<EventCategories>().Categories;
        }
    }
}
