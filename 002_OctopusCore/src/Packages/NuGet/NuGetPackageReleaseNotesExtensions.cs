using NuGet.Protocol;
using NuGet.Protocol.Core.Types;

namespace Octopus.Core.Packages.NuGet
{
    /// <summary>
    /// The release notes the feed code reads from NuGet's package metadata. The served NuGet.Protocol
    /// (5.7.0 to 8.0.0) parses no release notes into its V2 package info or its search metadata, so
    /// these read as absent: the callers then fall back to the registration's catalog entry, which
    /// carries them (see ExternalHttpNuGetPackageFeed.FetchReleaseNotesFromCatalogIfEmpty).
    /// </summary>
    internal static class NuGetPackageReleaseNotesExtensions
    {
        extension(IPackageSearchMetadata metadata)
        {
            public string? ReleaseNotes => null;
        }

        extension(V2FeedPackageInfo packageInfo)
        {
            public string? ReleaseNotes => null;
        }
    }
}
