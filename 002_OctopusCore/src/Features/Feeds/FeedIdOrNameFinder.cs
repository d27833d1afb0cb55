/*
 * Matches a list of id-or-name tokens against a set of feeds and reports which tokens matched
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Feeds;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Feeds;

public static class FeedIdOrNameFinder
{
    public static (IReadOnlyCollection<Feed> Feeds, string[] NotFoundIdsOrNames) Find(
        IEnumerable<Feed> feeds, IEnumerable<FeedIdOrName> idsOrNames)
    {
        if (idsOrNames == null)
        {
            throw new ArgumentNullException(nameof(idsOrNames));
        }

        var tokens = idsOrNames.Select(x => x.Value).ToArray();
        // The feeds are enumerated once into a list because they are scanned three times below.
        var feedsList = feeds.ToList();

        var foundById = feedsList.Where(e => tokens.Contains(e.Id)).ToArray();
        var foundByName = feedsList.Where(e => tokens.Contains(e.Name, StringComparer.OrdinalIgnoreCase)).ToArray();
        // Union drops a feed found both by id and by name, so tokens ["Feeds-1", "my feed"]
        // against a feed with Id "Feeds-1" and Name "My Feed" yield that feed once. Id matches
        // come first.
        var found = foundById.Union(foundByName).ToArray();

        // This check matches ids case-sensitively and names case-insensitively, like the matches above.
        var notFoundIdsOrNames = tokens.Where(x => !feedsList.Any(f => f.Id == x || string.Equals(f.Name, x, StringComparison.OrdinalIgnoreCase))).ToArray();

        // The not-found tokens keep their input order, including duplicates.
        return (found, notFoundIdsOrNames);
    }
}
