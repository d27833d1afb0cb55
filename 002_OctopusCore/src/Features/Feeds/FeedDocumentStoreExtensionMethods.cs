/*
 * Resolves one feed from a value that may be either its id or its name.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds;

public static class FeedDocumentStoreExtensionMethods
{
    public static Feed? Find(this IReadOnlyDocumentStore<Feed, string> documentStore, FeedIdOrName? idOrName)
    {
        // A missing value is not an error here; callers get null back.
        if (idOrName == null)
        {
            return null;
        }

        // Every feed is loaded through the full-table cache, and both matches below run in memory
        // over that list.
        var allFeeds = documentStore.WithFullTableCache().Query().ToList();

        // The id is matched exactly and wins over a name match, so a feed with id "Feeds-1" beats
        // another feed named "feeds-1".
        var byId = allFeeds.FirstOrDefault(e => e.Id == idOrName.Value);
        if (byId != null)
        {
            return byId;
        }

        // The name fallback ignores case.
        return allFeeds.FirstOrDefault(e => e.Name.Equals(idOrName.Value, StringComparison.OrdinalIgnoreCase));
    }
}
