/*
 * Finds tags matching given canonical names, or names or ids, across all tag sets. Both overloads
 * read the whole table through the full table cache. They then flatten every set's tags and filter
 * them in memory with the tag's IsMatch.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tags
{
    public static class TagSetDocumentStoreExtensionMethods
    {
        /// <summary>
        /// Unlike the mapper, this makes no AsUserWithAllPermissions call. An empty collection
        /// matches nothing and gives an empty array.
        /// </summary>
        public static IReadOnlyCollection<Tag> Find(this IReadOnlyDocumentStore<TagSet, string> documentStore, ReferenceCollection<TagCanonicalName> names)
        {
            return documentStore
                .WithFullTableCache()
                .Query()
                .ToList()
                .SelectMany(tagSet => tagSet.Tags)
                .Where(tag => names.Any(tag.IsMatch))
                .ToArray();
        }

        public static IReadOnlyCollection<Tag> Find(this IReadOnlyDocumentStore<TagSet, string> documentStore, ReferenceCollection<TagCanonicalIdOrName> idsOrNames)
        {
            return documentStore
                .WithFullTableCache()
                .Query()
                .ToList()
                .SelectMany(tagSet => tagSet.Tags)
                .Where(tag => idsOrNames.Any(tag.IsMatch))
                .ToArray();
        }
    }
}
