/*
 * Lists and opens bundled NuGet packages kept in the configured package directory. The version
 * list is built from each .nupkg file's metadata and held in the shared memory cache for two
 * minutes, while GetPackage checks the disk on every call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Caching.Memory;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using Octopus.Core.Packages.NuGet;
using Octopus.Diagnostics.OpenTelemetry;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class ProgramDirectoryBundledPackageSourceBase : FileSystemNuGetBundledPackageSourceBase
    {
        /// <summary>
        /// Fixed key, so every instance sharing one IMemoryCache shares one cached list.
        /// </summary>
        const string GetPackageVersionsCacheKey = nameof(ProgramDirectoryBundledPackageSourceBase) + "." + nameof(GetPackageVersions);
        readonly IBundledPackageStoreConfiguration bundledPackageStoreConfiguration;
        readonly IMemoryCache memoryCache;

        public ProgramDirectoryBundledPackageSourceBase(
            IBundledPackageStoreConfiguration bundledPackageStoreConfiguration,
            IBundledPackageStoreCache bundledPackageStoreCache,
            IMemoryCache memoryCache) : base(bundledPackageStoreCache)
        {
            this.bundledPackageStoreConfiguration = bundledPackageStoreConfiguration;
            this.memoryCache = memoryCache;
        }

        public override List<AvailablePackageVersion> GetPackageVersions()
        {
            return memoryCache.GetOrCreate(GetPackageVersionsCacheKey, entry =>
            {
                using var activity = ActivitySources.Default.StartActivity(GetPackageVersionsCacheKey);
                // Absolute expiry means files added to or removed from the directory show up at
                // most two minutes after the entry was created.
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2);

                // Each file's metadata is read in full; the null-forgiving m! means a null
                // metadata result throws on m.Id and the exception propagates out of GetOrCreate.
                return Directory.EnumerateFiles(bundledPackageStoreConfiguration.PackageDirectory, "*.nupkg")
                    .Select(f => FileSystemNuGetPackage.ReadMetadata(f, out _))
                    .Select(m => new AvailablePackageVersion(m!.Id, m.Version.ToString()))
                    .ToList();
            })!;
        }

        public override FileSystemNuGetPackage? GetPackage(string packageId)
        {
            // The file is looked up as packageId + .nupkg with no version in its name, so this
            // finds at most one file per package id.
            var package = Path.Combine(bundledPackageStoreConfiguration.PackageDirectory, packageId + ".nupkg");
            if (!File.Exists(package))
                return null;
            return new FileSystemNuGetPackage(package);
        }
    }
}
