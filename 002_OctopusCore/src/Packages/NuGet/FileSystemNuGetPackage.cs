/*
 * Describes a .nupkg file on disk by reading its .nuspec manifest from the zip archive once, in
 * the constructor. The id, version, texts, manifest timestamp and a flattened dependency list are
 * kept in memory. Size and hash are recomputed from the file on every call. The static
 * ReadMetadata can also be used without building an instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NuGet.Packaging;
using NuGet.Versioning;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Octopus.Versioning.Semver;
using SharpCompress.Archives.Zip;

namespace Octopus.Core.Packages.NuGet
{
    public class FileSystemNuGetPackage : IPackageWithDependencies, IPackageWithReleaseNotes
    {
        readonly List<string> dependencies;

        /// <summary>
        /// A null or blank path throws ArgumentException, and a missing file throws
        /// FileNotFoundException. Errors from reading the archive or manifest propagate from
        /// ReadMetadata.
        /// </summary>
        public FileSystemNuGetPackage(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentException("Must supply a non-empty file-path", nameof(filePath));
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("Could not find package file '" + filePath + "'");
            }

            FilePath = filePath;
            var metadata = ReadMetadata(filePath, out var createdDate);
            PackageId = metadata.Id;
            // The semantic version is built from the parsed parts and the manifest's original
            // version string.
            Version = VersionFactory.CreateSemanticVersion(metadata.Version.Version, metadata.Version.ReleaseLabels, metadata.Version.Metadata, metadata.Version.ToString());
            Description = metadata.Description;
            ReleaseNotes = metadata.ReleaseNotes;
            // Published comes from the zip entry's timestamps, not from any field in the nuspec.
            Published = createdDate;
            Title = metadata.Title;
            Summary = metadata.Summary;
            // Dependencies from all groups are flattened into one list. A dependency listed under
            // several framework groups appears once for each group.
            dependencies = metadata.DependencyGroups.SelectMany(ds => ds.Packages).Select(dependency => dependency.ToString()).ToList();
        }

        public string PackageId { get; }
        public IVersion Version { get; }
        public string Description { get; }
        public string ReleaseNotes { get; }
        public DateTimeOffset? Published { get; }
        public string Title { get; }
        public string Summary { get; }
        public string FileExtension => ".nupkg";

        public string FilePath { get; }

        public bool IsReleaseVersion()
        {
            return !Version.IsPrerelease;
        }

        public long GetSize()
        {
            using (var stream = File.OpenRead(FilePath))
            {
                return stream.Length;
            }
        }

        public List<string> GetDependencies()
        {
            return dependencies;
        }

        public string CalculateHash()
        {
            using (var stream = File.OpenRead(FilePath))
            {
                return HashCalculator.Hash(stream);
            }
        }

        /// <summary>
        /// Uses the first non-directory entry whose extension is .nuspec, compared
        /// case-insensitively. An archive without one throws InvalidOperationException. The entry's
        /// created time is preferred, with the last-modified time as the fallback.
        /// </summary>
        public static ManifestMetadata ReadMetadata(string filePath, out DateTimeOffset? createdDate)
        {
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (var archive = (ZipArchive)ZipArchive.OpenArchive(stream))
            {
                var manifestEntry = archive.Entries.FirstOrDefault(e => !e.IsDirectory && ".nuspec".Equals(Path.GetExtension(e.Key), StringComparison.OrdinalIgnoreCase));
                if (manifestEntry is null)
                {
                    throw new InvalidOperationException("Package does not contain a manifest");
                }

                createdDate = ConvertToDateTimeOffset(manifestEntry.CreatedTime) ?? ConvertToDateTimeOffset(manifestEntry.LastModifiedTime);

                using (var entry = manifestEntry.OpenEntryStream())
                {
                    return Manifest.ReadFrom(entry, false).Metadata;
                }
            }
        }

        /// <summary>
        /// Accepts only times strictly more than one day inside the DateTime range, and returns
        /// null otherwise. For example, DateTime.MinValue or a missing value gives null, which lets
        /// the caller fall back to the other timestamp.
        /// </summary>
        static DateTimeOffset? ConvertToDateTimeOffset(DateTime? dateTime)
        {
            var mindatetime = DateTime.MinValue.AddDays(1);
            var maxdatetime = DateTime.MaxValue.AddDays(-1);
            if (dateTime is not null && dateTime.Value > mindatetime && dateTime < maxdatetime)
            {
                return dateTime.Value;
            }

            return null;
        }

        /// <summary>
        /// Only the package itself is fetched; a package that lists dependencies is told about in the
        /// log (the message the earlier package fetcher threw with).
        /// </summary>
        public void LogDependenciesNotSupportedMessage(Octopus.Diagnostics.ILog log)
        {
            // Packages without dependencies log nothing. Any dependency only produces a warning;
            // it does not stop the download.
            if (dependencies.Count == 0) return;
            log.Warn($"NuGet packages with dependencies are not currently supported. The package '{PackageId} {Version}' appears to have dependencies.");
        }

        public StoredPackage MapToStoredPackage()
        {
            return StoredPackage.Create(PackageId, Version, FilePath, FileExtension);
        }
    }
}
