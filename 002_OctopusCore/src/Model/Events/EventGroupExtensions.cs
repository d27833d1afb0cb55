/*
 * Adds helpers to EventGroup that rely on its EventCategories attribute, which lists the
 * categories in the group.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Shared.Util;

namespace Octopus.Core.Model.Events
{
    public static class EventGroupExtensions
    {
        public static string ToFriendlyString(this EventGroup me) => me.GetAttributeOfType<FriendlyName>()?.Name ?? me.ToString();

        public static bool AppliesTo(this EventGroup me, string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return true;
            }

            var attribute = me.GetAttributeOfType<EventCategories>();
            if (attribute == null)
            {
                return false;
            }

            var allowed = attribute.Categories;
            // A group applies when any of its categories applies under the category rules; a blank
            // name has already matched above.
            return allowed.Any(category => category.AppliesTo(typeName));
        }

        public static IEnumerable<EventCategory> GetCategories(this EventGroup group)
        {
            return group.GetAttributeOfType<EventCategories>().Categories;
        }
    }
}
