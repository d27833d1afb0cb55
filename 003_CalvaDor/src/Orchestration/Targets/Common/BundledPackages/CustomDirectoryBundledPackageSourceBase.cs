/*
 * Reads NuGet packages from a directory set in the bundled package store configuration.
 * IsConfigured is true only when that setting is non-blank, and BundledPackageStore checks it
 * before using this source. Each lookup builds a fresh feed over the current setting and blocks on
 * its asynchronous listing, so a changed directory takes effect on the next call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Packages;
using Octopus.Core.Packages.NuGet;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using Octopus.Shared.Util;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class CustomDirectoryBundledPackageSourceBase : FileSystemNuGetBundledPackageSourceBase, ICustomDirectoryBundledPackage
    {
        private readonly IBundledPackageStoreConfiguration bundledPackageStoreConfiguration;
        private readonly IOctopusFileSystem fileSystem;
        private readonly ILogger logger;

        public CustomDirectoryBundledPackageSourceBase(IBundledPackageStoreConfiguration bundledPackageStoreConfiguration, IBundledPackageStoreCache bundledPackageStoreCache, IOctopusFileSystem fileSystem, ILogger logger) 
            : base(bundledPackageStoreCache)
        {
            this.bundledPackageStoreConfiguration = bundledPackageStoreConfiguration;
            this.fileSystem = fileSystem;
            this.logger = logger;
        }

        public bool IsConfigured => !string.IsNullOrWhiteSpace(bundledPackageStoreConfiguration.CustomPackageDirectory);

        public override FileSystemNuGetPackage? GetPackage(string packageId)
        {
            var packageFeed = new ExternalFileSystemNuGetPackageFeed(bundledPackageStoreConfiguration.CustomPackageDirectory, fileSystem);
            
            // Lists at most one version for the id (skip 0, take 1) and takes the first; null is
            // returned if the feed lists none.
            var packageVersion = packageFeed.ListVersions(packageId, logger, new PackageVersionSearchOptions(), CancellationToken.None, 0, 1, false)
                .GetAwaiter()
                .GetResult()
                .packageVersions
                .FirstOrDefault();

            if (packageVersion == null)
            {
                return null;
            }

            // A listed version can still fail to resolve to a package, and that case also yields
            // null.
            var package = packageFeed.GetPackage(packageId, packageVersion.Version, CancellationToken.None);

            if (package == null)
            {
                return null;
            }
            // The explicit cast throws InvalidCastException if the feed returns a different
            // package type.
            return (FileSystemNuGetPackage?) package;
        }

        public override IEnumerable<AvailablePackageVersion> GetPackageVersions()
        {
            var packageFeed = new ExternalFileSystemNuGetPackageFeed(bundledPackageStoreConfiguration.CustomPackageDirectory, fileSystem);
            
            // An empty id with a take of int.MaxValue lists every package in the directory, and
            // OriginalString keeps each version text exactly as written.
            return packageFeed.ListVersions(string.Empty, logger, new PackageVersionSearchOptions(), CancellationToken.None, 0, int.MaxValue, false)
                .GetAwaiter()
                .GetResult()
                .packageVersions
                .Select(v => new AvailablePackageVersion(v.PackageId, v.Version.OriginalString));
        }
    }
}
