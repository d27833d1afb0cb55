/*
 * A plain data holder describing one Docker image as a package, identified by image name and
 * version tag.
 */
using System;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Docker
{
    public class DockerImage : IPackage
    {
        public string PackageId { get; set; }

        public IVersion Version { get; set; }

        public string Description { get; set; }

        public DateTimeOffset? Published { get; set; }

        public string Title { get; set; }

        /// <summary>
        /// Summary and FileExtension have no setters and are never assigned, so they always read as
        /// null.
        /// </summary>
        public string Summary { get; }

        public string FileExtension { get; }

        public bool IsReleaseVersion()
        {
            // Version must be set first; an image counts as a release when its version is not a
            // prerelease.
            return !Version.IsPrerelease;
        }

        public long GetSize()
        {
            throw new NotImplementedException();
        }

        public string CalculateHash()
        {
            throw new NotImplementedException();
        }

        public override string ToString()
        {
            // Renders the name:tag pair, e.g. PackageId "nginx" with version "1.25" gives
            // "nginx:1.25".
            return $"{PackageId}:{Version}";
        }
    }
}
