/*
 * Filters Git refs to those whose short name contains the search text, ignoring case, and puts
 * exact short-name matches first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Git;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects
{
    public static class GitRefSearch
    {
        public static IEnumerable<T> GetMatches<T>(this IEnumerable<T> gitRefs, string searchByName) where T : GitRef
        {
            // A null or empty search returns the input unchanged and unsorted.
            if (string.IsNullOrEmpty(searchByName)) return gitRefs;

            var searchByNameTrimmed = searchByName.Trim();
            // Sorting by descending bool puts exact matches first. With the search "v1", the ref
            // "v1" comes before "v1.2", and the stable sort keeps the input order otherwise.
            return gitRefs
                .Where(x => x.ToShortName().Contains(searchByNameTrimmed, StringComparison.InvariantCultureIgnoreCase))
                .OrderByDescending(x => x.ToShortName().Equals(searchByNameTrimmed, StringComparison.InvariantCultureIgnoreCase));
        }
    }
}
