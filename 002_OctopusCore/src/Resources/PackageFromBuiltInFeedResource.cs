/*
 * Package resource from the built-in feed, adding an optional size in bytes and a hash.
 */
using CalvaDor.MessageContracts;
using Octopus.Versioning;

namespace Octopus.Core.Resources
{
    public class PackageFromBuiltInFeedResource : PackageResource
    {
        public long? PackageSizeBytes { get; set; }
        public string Hash { get; set; }
    }
}
