/*
 * Lazy LINQ filters over in-memory models. They keep items whose id is in a set or in a
 * comma-separated list, or whose name contains a fragment, ignoring case.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Data.Model;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Extensions
{
    public static class DocumentExtensions
    {
        public static IEnumerable<T> FilterByIds<T>(this IEnumerable<T> items, ReferenceCollection ids) where T : IId
        {
            return items.Where(i => ids.Contains(i.Id));
        }

        /// <summary>
        /// An empty id list applies no filter, so every item passes. Otherwise only the listed ids
        /// stay.
        /// </summary>
        public static IEnumerable<T> FilterByIdCsv<T>(this IEnumerable<T> items, string csv) where T : IId
        {
            var ids = StringExtensionMethods.SplitCsv(csv);
            return ids.Count == 0 ? items : items.Where(i => ids.Contains(i.Id));
        }

        /// <summary>
        /// A null or empty fragment returns all items. Otherwise the fragment may match anywhere in
        /// the name, with an ordinal comparison that ignores case.
        /// </summary>
        public static IEnumerable<T> FilterByPartialName<T>(this IEnumerable<T> items, string partialName) 
            where T : INamed
        {
            return string.IsNullOrEmpty(partialName) 
                ? items 
                : items.Where(i => i.Name.IndexOf(partialName, System.StringComparison.OrdinalIgnoreCase) >= 0);
        }
    }
}
