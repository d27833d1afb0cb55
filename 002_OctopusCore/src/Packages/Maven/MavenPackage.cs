/*
 * An immutable IPackage describing a Maven package by id, version and optional metadata, without
 * any package content. The constructors differ only in how much metadata they take and whether the
 * id arrives as a string or as a MavenPackageID. IsReleaseVersion judges the version with Maven
 * parsing rules. GetSize and CalculateHash always throw, because there is no content behind the
 * object.
 */
using System;
using Octopus.Versioning;
using Octopus.Versioning.Maven;

namespace Octopus.Core.Packages.Maven
{
    public class MavenPackage : IPackage
    {
        /// <summary>
        /// Sets only id and version. Description, Published, Title, Summary and FileExtension stay
        /// null.
        /// </summary>
        public MavenPackage(string packageId, IVersion version)
        {
            PackageId = packageId;
            Version = version;
        }

        public MavenPackage(string packageId,
            IVersion version,
            string description,
            DateTimeOffset? published,
            string title,
            string summary,
            string extension)
        {
            PackageId = packageId;
            Version = version;
            Description = description;
            Published = published;
            Title = title;
            Summary = summary;
            FileExtension = extension;
        }

        /// <summary>
        /// Stores the id in its string form from MavenPackageID.ToString, so PackageId is a plain
        /// string whichever constructor is used.
        /// </summary>
        public MavenPackage(MavenPackageID packageId,
            IVersion version,
            string description,
            DateTimeOffset? published,
            string title,
            string summary,
            string extension)
        {
            PackageId = packageId.ToString();
            Version = version;
            Description = description;
            Published = published;
            Title = title;
            Summary = summary;
            FileExtension = extension;
        }

        public string PackageId { get; }
        public IVersion Version { get; }
        public string Description { get; }
        public DateTimeOffset? Published { get; }
        public string Title { get; }
        public string Summary { get; }
        public string FileExtension { get; }

        /// <summary>
        /// Reparses the version's string form with MavenVersionParser, so pre-release status
        /// follows Maven rules whatever IVersion implementation is held. An unparseable string
        /// fails inside the parser.
        /// </summary>
        public bool IsReleaseVersion() => !new MavenVersionParser().Parse(Version.ToString()).IsPrerelease;

        /// <summary>
        /// A version listed by a feed carries no package content, so it has no size or hash; as
        /// with the other listed packages, asking for them is a mistake.
        /// </summary>
        public long GetSize() => throw new InvalidOperationException("A Maven package listed by a feed holds no content to measure.");

        public string CalculateHash() => throw new InvalidOperationException("A Maven package listed by a feed holds no content to hash.");
    }
}
