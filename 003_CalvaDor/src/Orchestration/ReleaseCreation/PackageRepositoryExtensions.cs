/*
 * Returns the first package the feed lists for an id, asking for a single result, or null when the
 * feed yields none.
 */
using System.Linq;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.ReleaseCreation
{
    public static class PackageRepositoryExtensions
    {
        public static IPackage GetLatestPackage(this IPackageFeed<IPackage> feed, string nugetPackageId)
        {
            int totalResults;
            var latest = feed.GetVersions(nugetPackageId, out totalResults, 0, 1).FirstOrDefault();
            return latest;
        }
    }
}
