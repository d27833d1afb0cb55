/*
 * Represents one package version that a specific release selected, for use in package retention.
 * It adds the release's version and id to the package, project and feed data held by the base
 * class. Equality and hashing use only the release version, package id, package version and
 * project id. Two references that match on those four values are therefore interchangeable as set
 * or dictionary keys, even when their release id, project name, dynamic flag or feed differ.
 */
using System;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Versioning;

namespace Octopus.Core.Packages.Retention
{
    public class ReleasePackageReference : RetainPackageReference
    {
        public ReleasePackageReference(
            string releaseVersion,
            ReleaseId releaseId,
            string packageId,
            IVersion packageVersion,
            ProjectId projectId,
            string projectName,
            bool dynamicReference,
            FeedIdOrName? feedIdOrName = null)
            : base(packageId, packageVersion, dynamicReference, projectName, projectId, feedIdOrName)
        {
            ReleaseVersion = releaseVersion;
            ReleaseId = releaseId;
        }

        public string ReleaseVersion { get; }
        public ReleaseId ReleaseId { get; }

        public override string ToString()
        {
            // Identifies the release rather than the package, e.g. project "Web" at release
            // "1.2.0" gives "Web v1.2.0".
            return ProjectName + " v" + ReleaseVersion;
        }

        /// <summary>
        /// Project name, release id, dynamic flag and feed are left out here on purpose, and
        /// GetHashCode must use the same four fields, so change both together.
        /// </summary>
        protected bool Equals(ReleasePackageReference other)
        {
            return string.Equals(ReleaseVersion, other.ReleaseVersion) && 
                   string.Equals(PackageId, other.PackageId) && 
                   Equals(PackageVersion, other.PackageVersion) && 
                   Equals(ProjectId, other.ProjectId);
        }

        public override bool Equals(object? obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // An exact runtime type check, unlike an "is" test, keeps equality symmetric if a
            // derived type is ever compared with this one.
            if (obj.GetType() != GetType()) return false;
            return Equals((ReleasePackageReference) obj);
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 soon overflows an int, and unchecked makes it wrap instead of
            // throwing when the project builds with overflow checking.
            unchecked
            {
                // A null field adds 0, so null and non-null values hash without throwing.
                var hashCode = (ReleaseVersion != null ? ReleaseVersion.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (PackageId != null ? PackageId.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (PackageVersion != null ? PackageVersion.GetHashCode() : 0);
                hashCode = (hashCode*397) ^ (ProjectId != null ? ProjectId.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
