/*
 * Serves a NuGet feed from a directory of .nupkg files, scanning the root and its immediate
 * subdirectories. Each file is read into a FileSystemNuGetPackage through the path-based
 * GetPackage, which caches the result by path and re-reads the file when its last-write time moves
 * forward. That same step records a path for each package identity, so FindPackage can go straight
 * to a known file before it falls back to file-name patterns. Search, listing and latest-per-rule
 * queries all enumerate files synchronously and filter in memory, and files that cannot be read
 * are skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NuGet.Packaging.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Model.NuGet;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace Octopus.Core.Packages.NuGet
{
    public class ExternalFileSystemNuGetPackageFeed : IPackageFeedWithBatchedOperations
    {
         /// <summary>
         /// Null when the feed is built from a bare path, in which case GetConfiguration returns
         /// null and GetDescription falls back to a text built from RootPath.
         /// </summary>
         private readonly NuGetFeed? feed;
         internal readonly string RootPath;
        protected readonly IOctopusFileSystem FileSystem;
        /// <summary>
        /// Keyed by full file path; an entry is replaced only when the file's last-write time is
        /// later than the one stored with it.
        /// </summary>
        private readonly ConcurrentDictionary<string, PackageCacheEntry> packageCache = new ConcurrentDictionary<string, PackageCacheEntry>();
        /// <summary>
        /// Maps a package identity to the first path seen for it; FindPackage re-checks that the
        /// file still exists before trusting an entry.
        /// </summary>
        private readonly ConcurrentDictionary<global::NuGet.Packaging.Core.PackageIdentity, string> packagePathLookup = new ConcurrentDictionary<global::NuGet.Packaging.Core.PackageIdentity, string>();

        public ExternalFileSystemNuGetPackageFeed(string physicalPath,
            IOctopusFileSystem fileSystem)
        {
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));
            if (string.IsNullOrEmpty(physicalPath)) throw new ArgumentException("Value cannot be null or empty.", nameof(physicalPath));

            this.RootPath = physicalPath;
            this.FileSystem = fileSystem;
        }

        public ExternalFileSystemNuGetPackageFeed(NuGetFeed feed, IOctopusFileSystem fileSystem)
        {
            if (feed == null) throw new ArgumentNullException(nameof(feed));
            if (fileSystem == null) throw new ArgumentNullException(nameof(fileSystem));

            this.feed = feed;
            this.FileSystem = fileSystem;
            if (IsFeedUrl(feed.FeedUri))
                throw new ArgumentException("The URI could not be parsed to a file system URI: '" + feed.FeedUri + "'", nameof(feed));

            this.RootPath = this.feed.FeedUri;
        }

        public bool SupportsDownloadOnAgent => true;

        public static bool IsFeedUrl(string path)
        {
            return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        }

        public async Task<PackageNotes?> GetNotes(string packageId, IVersion version, Serilog.ILogger logger, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            var package = GetPackage(packageId, version, cancellationToken);
            // FindPackage yields null when no file carries this exact identity, which surfaces
            // here as no notes.
            if (package == null) return null;
            return new PackageNotes
            {
                Description = package.Description,
                Published = package.Published
            };
        }

        public IFeed GetConfiguration() => feed;

        public string GetDescription() => feed?.GetDescription() ?? $"File System NuGet feed targeting {this.RootPath}";

        public async Task<(PackageDescription[], int)> SearchPackages(string term, Serilog.ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            await Task.CompletedTask;
            // The term is lowercased and trimmed, then matched as a substring of the id or the
            // title, so "  foo " matches the id "My.Foo.Tools".
            var normalizedSearchTerm = term.ToLower().Trim();
            var results = GetPackages()
                .Where(p =>
                {
                    return p.PackageId.ToLower().Contains(normalizedSearchTerm) ||
                           (p.Title != null && p.Title.ToLower().Contains(normalizedSearchTerm));
                })
                .GroupBy(o => o.PackageId);
            // Paging applies to package ids, not to files, and the total is the number of distinct
            // matching ids. For example, files A.1.0.0 and A.2.0.0 with term "a" give one result
            // with LatestVersion 2.0.0 and a total of 1.
            return (results.Skip(skip).Take(take).Select(pkg =>
            {
                var newest = pkg.OrderByDescending(p => VersionFactory.CreateOctopusVersion(p.Version.ToString())).FirstOrDefault();

                return new PackageDescription
                {
                    Description = newest.Description,
                    Name = newest.Title,
                    PackageId = newest.PackageId,
                    LatestVersion = newest.Version
                };
            }).ToArray(), results.Count());
        }

        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId, Serilog.ILogger logger, PackageVersionSearchOptions searchOptions, CancellationToken cancellationToken, int skip = 0,
            int take = 30, bool includeReleaseNotes = false)
        {
            await Task.CompletedTask;
            // The wildcard also catches other ids that share the prefix (id "Foo" matches
            // Foo.Bar.1.0.0.nupkg); GetPackages then keeps only files whose id equals packageId,
            // ignoring case.
            var found = GetPackages(packageId, GetPackageFiles(packageId + "*.nupkg"))
                .Where(p => searchOptions.SatisfiesVersion(p.Version))
                .ToList();

            // The total counts every version that satisfies the options before skip and take are
            // applied.
            var count = found.Count;

            return (found.OrderByDescending(p =>
                    VersionFactory.CreateOctopusVersion(p.Version.ToString()))
                .Skip(skip)
                .Take(take)
                .Select(pkg => new PackageVersion()
                {
                    Version = pkg.Version,
                    Published = pkg.Published,
                    SizeBytes = pkg.GetSize(),
                    Title = pkg.Title,
                    PackageId = pkg.PackageId
                })
                .ToArray(), count);
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>> GetLatestVersionPerVersionRule(
            string packageId,
            IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // All matching files are read once here and the list is reused for every rule below.
            var found = GetPackages(packageId, GetPackageFiles(packageId + "*.nupkg")).ToList();

            return searchOptions.Select(searchOption =>
                {
                    var first = found
                        .Where(p => searchOption.SatisfiesVersion(p.Version))
                        .OrderByDescending(p => VersionFactory.CreateOctopusVersion(p.Version.ToString()))
                        .Select(p => new PackageVersion
                        {
                            PackageId = p.PackageId,
                            Version = p.Version
                        }).FirstOrDefault();
                    // Each rule maps to the highest version that satisfies it, or to null when
                    // none does.
                    return (key: searchOption, value: first);
                })
                .ToDictionary(item => item.key, item => item.value);
        }

        public IPackage GetPackage(string packageId, IVersion version, CancellationToken cancellationToken)
        {
            return FindPackage(packageId, version);
        }

        protected FileSystemNuGetPackage FindPackage(string packageId, IVersion version)
        {
            var lookupPackageName = new global::NuGet.Packaging.Core.PackageIdentity(packageId, version.ToNuGetVersion());

            // Fast path: the identity was seen on an earlier read and its file is still on disk.
            if (packagePathLookup.TryGetValue(lookupPackageName, out var path) && FileSystem.FileExists(path))
                return GetPackage(path);

            // Slow path: every candidate file is read, and the first whose id and version equal
            // the requested identity wins, giving null when none match.
            var result = GetPackageLookupPaths(packageId, version)
                .Select(path => (path: path, package: GetPackage(path)))
                .Where(a => lookupPackageName.Equals(new global::NuGet.Packaging.Core.PackageIdentity(a.package.PackageId, a.package.Version.ToNuGetVersion())))
                .Select(a => a.package)
                .FirstOrDefault();

            return result;
        }

        /// <summary>
        /// Allows overriding to get extended lookup paths.
        /// </summary>
        public virtual IEnumerable<string> GetPackageLookupPaths(string packageId, IVersion? version)
        {
            var lookupFileName = GetPackageFileName(packageId, version);
            var results = GetPackageFiles(lookupFileName);
            if (version != null && version.Revision < 1)
            {
                var lookupPath = version.Patch >= 1 ? string.Join(".", packageId, version.Major, version.Minor, version.Patch) : string.Join(".", packageId, version.Major, version.Minor);
                lookupPath += "*.nupkg";

                var moreResults = GetPackageFiles(lookupPath).Where(path => FileNameMatchesPattern(packageId, version, path));
                return results.Concat(moreResults);
            }
            return results;
        }

        static bool FileNameMatchesPattern(string packageId, IVersion version, string path)
        {
            var fileName = Path.GetFileNameWithoutExtension(path);
            // Requires more characters than the id so there is text to take after it; Substring
            // then skips the id and its dot, turning "Foo.1.2.0-beta" into "1.2.0-beta".
            if (fileName.Length <= packageId.Length) return false;
            var versionPart = fileName.Substring(packageId.Length + 1);
            var v = VersionFactory.TryCreateSemanticVersion(versionPart, false);
            return v != null && v.Equals(version);
        }

        /// <summary>
        /// Lazily yields the readable packages among the given paths, silently dropping files that
        /// throw when read and files whose id differs, compared without regard to case.
        /// </summary>
        private IEnumerable<IPackage> GetPackages(string packageId, IEnumerable<string> packagePaths)
        {
            foreach (var path in packagePaths)
            {
                IPackage? package = null;
                try
                {
                    package = GetPackage(path);
                }
                catch
                {
                    // We didn't get a good package, so skip it
                }

                if (package != null && package.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase))
                {
                    yield return package;
                }
            }
        }

        /// <summary>
        /// Every .nupkg in the feed, read lazily; a failed read becomes null and is filtered out.
        /// </summary>
        private IEnumerable<IPackage> GetPackages()
        {
            return GetPackageFiles()
                // Occasionally we receive an IO exception here for a file that doesn't exist any longer
                .Select(path =>
                {
                    try
                    {
                        return GetPackage(path);
                    }
                    catch
                    {
                        return null;
                    }
                })
                .WhereNotNull();
        }

        // This method should be only called when we expect the package to exist.
        // There are a lot of places in the code that allow for a missing package, so
        // for now, this method should _only_ be called if the package actually exists
        // on disk. If the package is missing, an unhandled exception will be produced!
        private FileSystemNuGetPackage GetPackage(string path)
        {
            PackageCacheEntry? entry;
            // The last-write time is read from disk on every call, so a rewritten file is reparsed
            // on its next lookup instead of being served stale.
            var lastModified = FileSystem.GetFileLastWriteTimeUtc(path);

            // Reparse when the path is not yet cached or the file is newer than the cached copy.
            if (!packageCache.TryGetValue(path, out entry) || (entry != null && (lastModified > entry.LastModifiedTime)))
            {
                var packagePath = path;
                var pkg = new FileSystemNuGetPackage(path);
                entry = new PackageCacheEntry(pkg, lastModified);
                packageCache[packagePath] = entry;
                // GetOrAdd keeps the first path registered for an identity, so a second file with
                // the same id and version does not replace it in the lookup.
                packagePathLookup.GetOrAdd(new global::NuGet.Packaging.Core.PackageIdentity(pkg.PackageId, pkg.Version.ToNuGetVersion()), path);
            }

            return entry.Package;
        }

        private IEnumerable<string> GetPackageFiles(string? filter = null)
        {
            // A null filter means every .nupkg file.
            if (filter == null) filter = "*.nupkg";
            // Searches only one level deep: the files in each immediate subdirectory come first,
            // then the files in the root itself.
            foreach (var directory in FileSystem.EnumerateDirectories(RootPath))
            foreach (var file in GetFiles(directory, filter))
                yield return file;

            foreach (var file in GetFiles(RootPath, filter)) yield return file;
        }

        private IEnumerable<string> GetFiles(string path, string filter)
        {
            // A directory that cannot be accessed or no longer exists contributes no files instead
            // of failing the whole scan.
            try
            {
                return FileSystem.EnumerateFiles(path, new[]{filter});
            }
            catch (UnauthorizedAccessException)
            {
                // Ignore folders/files we don't have permission to access
            }
            catch (DirectoryNotFoundException)
            {
                // Ignore folders/files we don't have permission to access
            }

            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Builds the exact file name, e.g. "Foo" and 1.2.3 give "Foo.1.2.3.nupkg"; a null version
        /// concatenates as empty, giving "Foo..nupkg".
        /// </summary>
        internal static string GetPackageFileName(string packageId, IVersion? version) => packageId + "." + version + ".nupkg";

        /// <summary>
        /// Pairs a parsed package with the file write time it was read at, which GetPackage
        /// compares against the current write time.
        /// </summary>
        private class PackageCacheEntry
        {
            public PackageCacheEntry(FileSystemNuGetPackage package, DateTimeOffset lastModifiedTime)
            {
                Package = package;
                LastModifiedTime = lastModifiedTime;
            }

            public FileSystemNuGetPackage Package { get; private set; }

            public DateTimeOffset LastModifiedTime { get; private set; }
        }
    }
}
