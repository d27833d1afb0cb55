/*
 * Attaches a deduplicated, sorted list of property names to an action parameter. No name is
 * required, so a call with no arguments gives an empty list, and ("b", "a", "b") gives ["a", "b"].
 */
using System;
using System.Linq;

namespace CalvaDor.Web.Infrastructure.Binders
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class StringDelimitedByCommaSupportEnabledAttribute : Attribute
    {
        [Obsolete("The HTTP spec already allows for providing multiple values for the same query string key.")]
        public StringDelimitedByCommaSupportEnabledAttribute(params string[] propertyNames)
        {
            PropertyNames = propertyNames
                .Distinct()
                .OrderBy(x => x)
                .ToArray();
        }

        public string[] PropertyNames { get; }
    }
}
