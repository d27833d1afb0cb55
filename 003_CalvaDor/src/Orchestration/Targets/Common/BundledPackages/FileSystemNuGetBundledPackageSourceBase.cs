/*
 * Base for package sources that find NuGet packages on disk: a subclass supplies GetPackage and
 * GetPackageVersions, and this class serves a package either as its zip file or as a tar.gz built
 * from it. Tar.gz output goes through the bundled package store cache, keyed by package id,
 * version and compression type, with the conversion handed to the cache's GetOrCreate as a
 * factory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages.NuGet;
using Octopus.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Core.Packages.PackageConversion.Archives;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public abstract class FileSystemNuGetBundledPackageSourceBase
    {
        readonly IBundledPackageStoreCache packageStoreCache;

        public FileSystemNuGetBundledPackageSourceBase(IBundledPackageStoreCache packageStoreCache)
        {
            this.packageStoreCache = packageStoreCache;
        }

        public bool TryGetVersion(string packageId, out string version)
        {
            // A missing package yields a null version and false.
            version = GetPackage(packageId)?.Version.ToString();
            return version != null;
        }

        public bool TryOpenPackageStream(string packageId, CompressionType compressionType, ITaskLog taskLog, out Stream stream)
        {
            // Every compression type other than Zip is served as tar.gz.
            if (compressionType == CompressionType.Zip)
                stream = GetBundlePackageFileAsZip(packageId);
            else
                stream = GetBundlePackageFileAsTar(packageId, taskLog);

            return stream != null;
        }

        Stream? GetBundlePackageFileAsZip(string packageId)
        {
            var bundledPackage = GetPackage(packageId);
            return bundledPackage == null ? null : File.OpenRead(bundledPackage.FilePath);
        }

        Stream? GetBundlePackageFileAsTar(string packageId, ITaskLog taskLog)
        {
            if (!TryGetVersion(packageId, out var version))
                return null;

            // The factory reopens the zip and converts it into the stream the cache provides;
            // TryGetVersion above has just found the package, so the zip is taken to be present.
            return packageStoreCache.GetOrCreate(packageId, version, CompressionType.TarGz, stream => ZipTools.ConvertZipToTarGz(GetBundlePackageFileAsZip(packageId)!, stream), taskLog); // Package here will never be null as we check before
        }

        public abstract IEnumerable<AvailablePackageVersion> GetPackageVersions();
        public abstract FileSystemNuGetPackage? GetPackage(string packageId);
    }
}
