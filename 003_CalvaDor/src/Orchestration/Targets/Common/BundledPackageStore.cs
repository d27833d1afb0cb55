/*
 * Locates the NuGet packages bundled beside the running assembly and serves their versions and
 * file streams; for Calamari IDs, when a custom package directory is configured, the first version
 * that directory's feed lists is used instead. Every version and stream lookup goes through
 * GetBundledPackage. Zip requests open the package file directly. Any other compression type
 * converts the zip once into a tar.gz file under the home cache directory, named by package ID and
 * version, and serves that file on later calls. A static lock shared by all instances guards that
 * conversion.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Packages.NuGet;
using Octopus.Core.Packages.PackageConversion.Archives;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Common
{
    public class BundledPackageStore : IBundledPackageStore
    {
        /// <summary>
        /// Static, so instances that share a cache directory cannot write the same tar file at the
        /// same time.
        /// </summary>
        private static readonly object TarCreationLock = new object();
        private readonly IBundledPackageStoreConfiguration bundledPackageStoreConfiguration;
        private readonly IGenericPackageExtractor packageExtractor;
        private readonly IOctopusFileSystem fileSystem;
        private readonly string workingDirectory;

        /// <summary>
        /// Default packages are looked up as {packageId}.nupkg in the directory that holds this
        /// assembly.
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
            // Converted tar.gz files are cached here, and the path is made absolute once, at
            // construction.
            workingDirectory = fileSystem.GetFullPath(Path.Combine(homeConfiguration.CacheDirectory, "BundledPackageStoreCache"));
        }

        /// <inheritdoc />
        public bool UsesCustomPackageDirectory => !string.IsNullOrEmpty(bundledPackageStoreConfiguration.CustomPackageDirectory);

        private string GetVersion(string packageId)
        {
            // Reads the version from the resolved package, so with a custom directory this is the
            // version GetLatestPackageFromCustomDirectory picks rather than a fixed bundled one.
            return GetBundledPackage(packageId).Version.ToString();
        }

        /// <inheritdoc />
        public string GetVersion(BundledPackageDetails package)
        {
            return GetVersion(package.FullPackageName);
        }

        /// <inheritdoc />
        public Maybe<string> GetVersion(CalamariPackage package) => GetVersion(package.Id).ToMaybe();

        public Maybe<string> GetVersion(DeploymentToolPackage package) => GetVersion(package.Id).ToMaybe();

        /// <inheritdoc />
        public string[] GetVersionsToKeep(BundledPackageDetails package, int take = 2)
        {
            // Always builds its feed from CustomPackageDirectory; CommandFactory calls this only
            // after checking UsesCustomPackageDirectory.
            return GetPackageVersionsToKeepFromCustomDirectory(package.FullPackageName, take);
        }

        /// <inheritdoc />
        public Stream OpenPackageStream(BundledPackageDetails package, CompressionType compressionType = CompressionType.Zip)
        {
            return OpenPackageStream(package.FullPackageName, compressionType);
        }

        /// <inheritdoc />
        public Stream OpenPackageStream(string packageId, CompressionType compressionType = CompressionType.Zip)
        {
            // Zip serves the package file as it is; every other compression type takes the cached
            // tar path.
            if (compressionType != CompressionType.Zip)
                return GetBundlePackageFileAsTar(packageId);

            return GetBundlePackageFileAsZip(packageId);
        }
        private Stream GetBundlePackageFileAsZip(string packageId)
        {
            var package = GetBundledPackage(packageId);

            return File.OpenRead(package.FilePath);
        }

        FileSystemNuGetPackage GetBundledPackage(string packageId)
        {
            // This is a prefix match, so any ID that starts with the Calamari package name also
            // goes to the custom directory when one is set.
            if (packageId.StartsWith(BundledPackage.Calamari.FullPackageName))
            {
                if (!String.IsNullOrWhiteSpace(bundledPackageStoreConfiguration.CustomPackageDirectory))
                {
                    return GetLatestPackageFromCustomDirectory(packageId);
                }
                return GetDefaultPackage(packageId);
            }
            
            return GetDefaultPackage(packageId);
        }

        private Stream GetBundlePackageFileAsTar(string packageId)
        {
            // Runs on each call, so the cache still works if the directory is removed between
            // calls.
            fileSystem.EnsureDirectoryExists(workingDirectory);

            var version = GetVersion(packageId);
            // The version in the file name gives each new package version its own cache file
            // instead of reusing an older conversion; for example, ID X at version 1.2.3 gives
            // X.1.2.3.tar.gz.
            var tarFilePath = Path.Combine(workingDirectory, $"{packageId}.{version}.tar.gz");

            lock (TarCreationLock)
            {
                // Both the existence check and the creation sit inside the lock, so a second
                // caller cannot start the same conversion or open a file that is still being
                // written.
                if (!File.Exists(tarFilePath))
                {
                    try
                    {
                        using (var zip = GetBundlePackageFileAsZip(packageId))
                        using (var tarStream = new FileStream(tarFilePath, FileMode.Create))
                        {
                            ZipTools.ConvertFromTar(zip, tarStream);
                        }
                    }
                    catch
                    {
                        // Removes the partial file so that the next call retries the conversion
                        // instead of serving a truncated tar.
                        File.Delete(tarFilePath);
                        throw;
                    }
                }
            }

            // FileShare.Read lets several callers stream the cached tar at the same time.
            return new FileStream(tarFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        private FileSystemNuGetPackage GetLatestPackageFromCustomDirectory(string packageId)
        {
            var customFeed = new ExternalFileSystemNuGetPackageFeed(bundledPackageStoreConfiguration.CustomPackageDirectory, fileSystem);
            // Request 1 version
            var latestVersionAvailable = customFeed.ListVersions(packageId, CancellationToken.None, new PackageVersionSearchOptions(), out var _, 0, 1, false).FirstOrDefault();

            if (latestVersionAvailable == null)
            {
                throw new Exception($"No versions of the package '{packageId}' could be found under the custom Tentacle package directory, '{bundledPackageStoreConfiguration.CustomPackageDirectory}'");
            }
            
            var latestPackage = customFeed.GetPackage(packageId, latestVersionAvailable.Version, CancellationToken.None);

            if (latestPackage == null)
            {
                throw new Exception($"The version '{latestVersionAvailable.Version.OriginalString}' of the package '{packageId}' could be found under the custom Tentacle package directory, '{bundledPackageStoreConfiguration.CustomPackageDirectory}'");
            }
            
            // The cast requires the file-system feed to return a FileSystemNuGetPackage; any other
            // type throws InvalidCastException.
            return (FileSystemNuGetPackage) latestPackage;
        }

        private string[] GetPackageVersionsToKeepFromCustomDirectory(string packageId, int take)
        {
            var customFeed = new ExternalFileSystemNuGetPackageFeed(bundledPackageStoreConfiguration.CustomPackageDirectory, fileSystem);
            
            // take caps the count; for example, take 2 returns at most two version strings, in the
            // feed's listing order.
            var versionsToReturn = customFeed.ListVersions(packageId, CancellationToken.None, new PackageVersionSearchOptions(), out var _, 0, take, false)
                .Select(p => p.Version.ToString())
                .ToArray();
            
            return versionsToReturn;
        }
        

        private FileSystemNuGetPackage GetDefaultPackage(string packageId)
        {
            // For example, ID X maps to X.nupkg in rootPath.
            return new FileSystemNuGetPackage(Path.Combine(rootPath, packageId + ".nupkg"));
        }

        /// <inheritdoc />
        public IPackageExtractor GetPackageExtractor()
        {
            // Every bundled package is a .nupkg, so this single extractor serves all of them.
            return packageExtractor.GetExtractor(".nupkg");
        }

        /// <inheritdoc />
        public string GetCalamariPath(BundledPackageDetails packageDetails)
        {
            EnsureThat.EnsureArg.IsNotNull(packageDetails);
            EnsureThat.EnsureArg.IsNotNullOrWhiteSpace("TentacleHome");
            // Builds TentacleHome/Calamari/{PackageSubFolder}/{version}, with the version resolved
            // the same way GetBundledPackage resolves it.
            return Path.Combine(Environment.GetEnvironmentVariable("TentacleHome"), "Calamari", packageDetails.PackageSubFolder, GetVersion(packageDetails.FullPackageName));
        }
    }
}
