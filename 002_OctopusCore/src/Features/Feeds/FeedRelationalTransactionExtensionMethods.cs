/*
 * Resolves one feed by id or name by reading straight from a relational query executor.
 */
using System.Linq;
using Octopus.Core.Model.Feeds;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds;

public static class FeedRelationalTransactionExtensionMethods
{
    public static Feed? LookupFeed(this IRawReadQueryExecutor transaction, FeedIdOrName? idOrName)
    {
        if (idOrName == null)
        {
            return null;
        }

        // All feeds are read into memory before matching.
        var allFeeds = transaction.Query<Feed>().ToList();

        var byId = allFeeds.FirstOrDefault(e => e.Id == idOrName.Value);
        if (byId != null)
        {
            return byId;
        }

        // Unlike the document-store lookup, the name fallback here compares with ==, so it is
        // case-sensitive.
        return allFeeds.FirstOrDefault(e => e.Name == idOrName.Value);
    }
}
