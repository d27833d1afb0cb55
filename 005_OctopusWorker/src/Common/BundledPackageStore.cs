/*
 * Serves bundled NuGet packages by id, either as the .nupkg (a zip) or as a gzip tar that is
 * converted once and cached. A package resolves to the newest version in a configured custom
 * package directory, but only for two specific ids; every other case uses "<id>.nupkg" beside this
 * assembly. The resolved version is part of the cached tar's file name, so a newer package gets
 * its own tar. The ".nupkg" extractor is also handed out here.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Packages.NuGet;
using Octopus.Core.Resources.Versioning;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Octopus.Core.Packages.PackageConversion.Archives;

namespace Octopus.Worker.Common
{
    public class BundledPackageStore : IBundledPackageStore
    {
        /// <summary>
        /// Static, so one lock is shared by every instance in the process and tar conversions are
        /// serialized across all of them.
        /// </summary>
        private static readonly object TarCreationLock = new object();

        private readonly IBundledPackageStoreConfiguration bundledPackageStoreConfiguration;
        private readonly IGenericPackageExtractor packageExtractor;
        private readonly IOctopusFileSystem fileSystem;
        private readonly string workingDirectory;

        /// <summary>
        /// Default packages are looked up in the folder that holds this assembly.
        /// </summary>
        private readonly string rootPath = Path.GetDirectoryName(typeof(BundledPackageStore).Assembly.FullLocalPath());

        public BundledPackageStore(
            IHomeConfiguration homeConfiguration,
            IBundledPackageStoreConfiguration bundledPackageStoreConfiguration,
            IGenericPackageExtractor packageExtractor,
            IOctopusFileSystem fileSystem)
        {
            this.bundledPackageStoreConfiguration = bundledPackageStoreConfiguration;
            this.packageExtractor = packageExtractor;
            this.fileSystem = fileSystem;
            // Tars are cached in this folder, which is resolved to a full path once here and
            // created only when a tar is first requested.
            workingDirectory = fileSystem.GetFullPath(Path.Combine(homeConfiguration.ApplicationSpecificHomeDirectory, "BundledPackageStoreCache"));
        }

        public bool UsesCustomPackageDirectory => !string.IsNullOrEmpty(bundledPackageStoreConfiguration.CustomPackageDirectory);

        public string GetVersion(string packageId)
        {
            return GetBundledPackage(packageId).Version.ToString();
        }

        /// <summary>
        /// Reads the custom package directory and returns the version strings of the newest `take`
        /// packages found there.
        /// </summary>
        public string[] GetVersionsToKeep(string packageId, int take = 2)
        {
            return GetPackageVersionsToKeepFromCustomDirectory(packageId, take);
        }

        public Stream OpenPackageStream(string packageId, CompressionType compressionType = CompressionType.Zip)
        {
            // Any compression type other than Zip is served as the cached tar.gz.
            if (compressionType != CompressionType.Zip)
                return GetBundlePackageFileAsTar(packageId);
            return GetBundlePackageFileAsZip(packageId);
        }

        private Stream GetBundlePackageFileAsZip(string packageId)
        {
            return File.OpenRead(GetBundledPackage(packageId).FilePath);
        }

        FileSystemNuGetPackage GetBundledPackage(string packageId)
        {
            // Only "Calamari" and "Calamari.Azure" consult the custom directory, and only when it
            // is set and not whitespace; any other id falls through to the default package.
            if ((packageId == "Calamari" || packageId == "Calamari.Azure") && bundledPackageStoreConfiguration.CustomPackageDirectory.IsNotNullOrWhiteSpace())
                return GetLatestPackageFromCustomDirectory(packageId);

            return GetDefaultPackage(packageId);
        }

        Stream GetBundlePackageFileAsTar(string packageId)
        {
            fileSystem.EnsureDirectoryExists(workingDirectory);
            var calamariVersion = GetVersion(packageId);
            // For example, id "Calamari" at version 1.2.3 maps to "Calamari.1.2.3.tar.gz" in the
            // working directory.
            var tarPath = Path.Combine(workingDirectory, $"{packageId}.{calamariVersion}.tar.gz");
            lock (TarCreationLock)
            {
                // The existence check and the conversion both run under the lock, so a second
                // caller waits and then finds the finished file instead of converting again.
                if (!File.Exists(tarPath))
                {
                    try
                    {
                        using (var zip = GetBundlePackageFileAsZip(packageId))
                        using (var tarStream = new FileStream(tarPath, FileMode.Create))
                        {
                            ZipToTarConverter.Convert(zip, tarStream);
                        }
                    }
                    catch
                    {
                        // Removes the partly written tar so a later call does not treat a
                        // truncated file as complete, then rethrows the original error.
                        File.Delete(tarPath);
                        throw;
                    }
                }
            }
            // FileShare.Read lets several callers read the same cached tar at once; the caller
            // owns the returned stream and must dispose it.
            return new FileStream(tarPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        private FileSystemNuGetPackage GetLatestPackageFromCustomDirectory(string packageId)
        {
            var feed = new ExternalFileSystemNuGetPackageFeed(bundledPackageStoreConfiguration.CustomPackageDirectory, fileSystem);
            // Asks the feed with take: 30, then sorts by version from highest to lowest and keeps
            // the first result.
            var latestCalamari = feed.GetVersions(packageId, CancellationToken.None, take: 30)
                .OrderByDescending(o => o.Version)
                .FirstOrDefault();

            // An empty feed result is reported with the directory that was searched.
            if (latestCalamari == null)
                throw new Exception($"No versions of the package '{packageId}' could be found under the custom Tentacle package directory, '{bundledPackageStoreConfiguration.CustomPackageDirectory}'");

            // The cast throws InvalidCastException if the feed returns any other package type.
            return (FileSystemNuGetPackage)latestCalamari;
        }

        private string[] GetPackageVersionsToKeepFromCustomDirectory(string packageId, int take)
        {
            var feed = new ExternalFileSystemNuGetPackageFeed(bundledPackageStoreConfiguration.CustomPackageDirectory, fileSystem);
            // For example, versions 1.0, 1.2 and 1.1 with take 2 give the strings for 1.2 and 1.1,
            // in that order.
            return feed.GetVersions(packageId, CancellationToken.None, take: 30)
                .OrderByDescending(o => o.Version)
                .Take(take)
                .Select(p => p.Version.ToString())
                .ToArray();
        }

        FileSystemNuGetPackage GetDefaultPackage(string packageId)
        {
            // The path is built but is not checked for existence here.
            return new FileSystemNuGetPackage(Path.Combine(rootPath, packageId + ".nupkg"));
        }

        public IPackageExtractor GetPackageExtractor()
        {
            return packageExtractor.GetExtractor(".nupkg");
        }
    }
}
