/*
 * Presents a project Release as a package whose id is the release's project id, whose publish time
 * is when the release was assembled, and whose summary is its release notes; the version comes
 * from the caller.
 */
using System;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages;
using Octopus.Versioning;

namespace Octopus.Core.BuiltInReleaseFeed
{
    public class ReleasePackage : IPackage
    {
        readonly Release release;

        public ReleasePackage(Release release, IVersion version)
        {
            this.release = release;
            Version = version;
        }

        public string PackageId => release.ProjectId.Value;
        public IVersion Version { get; }
        public string Description { get; }
        public DateTimeOffset? Published => release.Assembled;
        public string Title { get; }
        /// <summary>
        /// Null release notes become an empty string, so Summary is never null.
        /// </summary>
        public string Summary => release.ReleaseNotes ?? "";
        public string FileExtension { get; }

        public bool IsReleaseVersion()
        {
            // A version such as 1.2.0 counts as a release version, while 1.2.0-beta does not.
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
    }
}
