/*
 * Converts an IVersion to a NuGetVersion. It builds a four-part System.Version from major, minor,
 * patch and revision, and carries over the release labels, metadata and original string.
 */
using System;
using NuGet.Versioning;
using Octopus.Versioning;

namespace Octopus.Core.Extensions
{
    public static class VersionExtensions
    {
        public static NuGetVersion ToNuGetVersion(this IVersion version)
        {
            return new NuGetVersion(new Version(version.Major, version.Minor, version.Patch, version.Revision),
                                    version.ReleaseLabels,
                                    version.Metadata,
                                    version.OriginalString);
        }
    }
}
