/*
 * Narrows a release query to versions containing the given text as a substring; null, empty or
 * whitespace-only text leaves the query unfiltered.
 */
using System.Linq;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Projects.Releases
{
    public static class ReleaseQueryableExtensionMethods
    {
        public static IQueryable<Release> SearchModelsByPartialVersion(this IQueryable<Release> query, string partialVersion)
        {
            if (!string.IsNullOrWhiteSpace(partialVersion))
                query = query.Where(m => m.Version.Contains(partialVersion));
            return query;
        }
    }
}
