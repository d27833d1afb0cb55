/*
 * Mutable metadata for one package version: ID, version, publish time, size, title and release
 * notes.
 */
using System;
using Octopus.Versioning;

namespace Octopus.Core.Packages
{
    public class PackageVersion
    {
        public IVersion Version { get; set; }
        public DateTimeOffset? Published { get; set; }
        public long? SizeBytes { get; set; }
        public string Title { get; set; }
        public string PackageId { get; set; }
        public string ReleaseNotes { get; set; }

        public override string ToString()
        {
            // Gives "PackageId:OriginalString", e.g. "MyLib:1.2.3"; without a version it gives the
            // ID, or an empty string if that is null too.
            return Version != null ? $"{PackageId}:{Version.OriginalString}" : PackageId ?? "";
        }
    }
}
