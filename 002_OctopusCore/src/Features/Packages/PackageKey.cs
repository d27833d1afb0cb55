/*
 * Identifies one package version in one feed. ToString joins the parts with colons, so feed-1,
 * MyApp.Web and 1.2.0 give "feed-1:MyApp.Web:1.2.0", the text PackageNotesRetriever uses in its
 * cache key.
 */
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Packages
{
    public class PackageKey
    {
        public PackageKey(string feedId, string packageId, string version)
        {
            FeedId = feedId;
            PackageId = packageId;
            Version = version;
        }

        public string FeedId { get; private set; }
        public string PackageId { get; private set; }
        public string Version { get; private set; }

        public override string ToString()
        {
            return $"{FeedId}:{PackageId}:{Version}";
        }
    }
}
