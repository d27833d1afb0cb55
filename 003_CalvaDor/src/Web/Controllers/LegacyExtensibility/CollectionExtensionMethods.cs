/*
 * Flattens a NameValueCollection into a string dictionary, dropping null keys and keeping only the
 * first value per key, e.g. "a=1&a=2" gives a→1; a key with no values maps to an empty string.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public static class CollectionExtensionMethods
    {
        public static IDictionary<string, string> ToDictionary(this NameValueCollection source)
        {
            return source.AllKeys.Where(x => x != null)
                .Cast<string>()
                .ToDictionary(key => key, key => source.GetValues(key)?.First() ?? string.Empty);
        }
    }
}
