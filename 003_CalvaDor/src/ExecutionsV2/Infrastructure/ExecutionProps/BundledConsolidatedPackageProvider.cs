/*
 * Locates the single bundled Calamari.*.zip in the configured package directory and loads it as a
 * consolidated package. Both the path lookup and the load are deferred through Lazy fields. Each
 * runs at most once per provider instance, on the first GetConsolidatedPackage call. Later calls
 * return the cached package without touching the file system.
 */
using Octopus.Shared.Util;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using Octopus.Calamari.ConsolidatedPackage;
using Octopus.Calamari.ConsolidatedPackage.Api;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps
{
    public class BundledConsolidatedPackageProvider : IConsolidatedPackageProvider
    {
        /// <summary>
        /// Built from LoadConsolidatedPackage. With the default Lazy mode, a failure during the
        /// first load is cached and rethrown on every later call.
        /// </summary>
        readonly Lazy<IConsolidatedPackage> consolidatedPackage;
        readonly IOctopusFileSystem fileSystem;
        readonly IBundledPackageStoreConfiguration bundledPackageStoreConfiguration;
        readonly ConsolidatedPackageFactory packageFactory;
        readonly OctopusConsolidatedPackageStreamProvider.Factory consolidatedPackageStreamProviderFactory;
        /// <summary>
        /// Caches the zip path found by GetConsolidatedPackagePath; a "not found" or "multiple
        /// matches" exception is likewise cached by Lazy.
        /// </summary>
        readonly Lazy<string> packagePath;

        public BundledConsolidatedPackageProvider(
            IOctopusFileSystem fileSystem,
            IBundledPackageStoreConfiguration bundledPackageStoreConfiguration,
            ConsolidatedPackageFactory packageFactory,
            OctopusConsolidatedPackageStreamProvider.Factory consolidatedPackageStreamProviderFactory)
        {
            this.fileSystem = fileSystem;
            this.bundledPackageStoreConfiguration = bundledPackageStoreConfiguration;
            this.packageFactory = packageFactory;
            this.consolidatedPackageStreamProviderFactory = consolidatedPackageStreamProviderFactory;

            // Both Lazy fields are assigned here before any caller can reach them, so
            // LoadConsolidatedPackage can safely read packagePath through GetPackagePath.
            packagePath = new Lazy<string>(GetConsolidatedPackagePath);
            consolidatedPackage = new Lazy<IConsolidatedPackage>(LoadConsolidatedPackage);
        }

        IConsolidatedPackage LoadConsolidatedPackage()
        {
            // First evaluation triggers the directory search, then wraps the path in a stream
            // provider for the factory to read.
            var streamProvider = consolidatedPackageStreamProviderFactory(GetPackagePath());
            return packageFactory.LoadFrom(streamProvider);
        }

        public IConsolidatedPackage GetConsolidatedPackage()
        {
            return consolidatedPackage.Value;
        }

        string GetPackagePath()
        {
            return packagePath.Value;
        }

        string GetConsolidatedPackagePath()
        {
            // The match must be unique: zero files and two or more files each throw, so a
            // directory holding two Calamari zips fails rather than picking one.
            var matches = fileSystem.EnumerateFiles(bundledPackageStoreConfiguration.PackageDirectory, "Calamari.*.zip").ToArray();
            if (matches.Length == 0) throw new Exception($"No files matching pattern Calamari.*.zip found in {bundledPackageStoreConfiguration.PackageDirectory}. Ensure the Calamari bundle has been created and bundled with the binaries.");
            if (matches.Length > 1) throw new Exception($"Multiple files matching pattern Calamari.*.zip found in {bundledPackageStoreConfiguration.PackageDirectory}: {matches.CommaSeparate()}");
            return matches[0];
        }
    }
}
