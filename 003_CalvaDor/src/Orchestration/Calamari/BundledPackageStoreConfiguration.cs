/*
 * Serves the bundled Calamari packages that ship beside the server assembly, or copies from a
 * custom directory, as zip or tar.gz streams. The custom directory is a key-value setting that is
 * empty by default, and Save persists it. Only the ids Calamari and Calamari.Azure consult the
 * custom directory, where the highest version is taken. Any other id, or a blank setting, reads
 * the file named by the id plus the package extension from the assembly's directory. Tar output is
 * converted from the zip once and cached next to the assembly under a name that includes the
 * version.
 */
using System;
using System.IO;
using System.Linq;
using NuGet;
using Octopus.Core.Extensions;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Packages.PackageConversion.Archives;
using CalvaDor.Properties;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;
using Octopus.Worker.Common;

namespace CalvaDor.Orchestration.Calamari
{
    public class BundledPackageStoreConfiguration : IBundledPackageStoreConfiguration, IBundledPackageStore
    {
        readonly IKeyValueStore settings;
        readonly IGenericPackageExtractor packageExtractor;

        public BundledPackageStoreConfiguration(IKeyValueStore settings, IGenericPackageExtractor packageExtractor)
        {
            this.settings = settings;
            this.packageExtractor = packageExtractor;
        }

        public bool UsesCustomPackageDirectory => !string.IsNullOrEmpty(CustomPackageDirectory);

        public string CustomPackageDirectory
        {
            get { return settings.Get<string>("Octopus.Deployment.CustomBundledPackageDirectory", string.Empty); }
            set { settings.Set("Octopus.Deployment.CustomBundledPackageDirectory", value); }
        }

        public string GetVersion(string packageId)
        {
            return GetBundledPackage(packageId).Version.ToString();
        }

        /// <summary>
        /// Returns up to take versions, highest first, read only from the custom directory; fewer
        /// come back if fewer exist.
        /// </summary>
        public string[] GetVersionsToKeep(string packageId, int take = 2)
        {
            return GetPackageVersionsToKeepFromCustomDirectory(packageId, take);
        }

        public Stream OpenPackageStream(string packageId, CompressionType compressionType = CompressionType.Zip)
        {
            // Any compression type other than Zip is served as tar.gz.
            return compressionType == CompressionType.Zip ? GetBundlePackageFileAsZip(packageId) : GetBundlePackageFileAsTar(packageId);
        }

        Stream GetBundlePackageFileAsZip(string packageId)
        {
            var package = GetBundledPackage(packageId);
            return package.GetStream();
        }

        IPackage GetBundledPackage(string packageId)
        {
            if (packageId == "Calamari" 
                || packageId == "Calamari.Azure")
            {
                return string.IsNullOrWhiteSpace(CustomPackageDirectory)
                           ? GetDefaultPackage(packageId)
                           : GetLatestPackageFromCustomDirectory(packageId);
            }

            return GetDefaultPackage(packageId);
        }

        Stream GetBundlePackageFileAsTar(string packageId)
        {
            // The version is part of the cache file name, so each bundled version gets its own tar
            // file, e.g. Calamari.3.1.0.tar.gz for version 3.1.0.
            var version = GetVersion(packageId);

            var serverAssemblyDir = Path.GetDirectoryName(CalvaDorServer.Assembly.FullLocalPath());
            var tarPackageFile = Path.Combine(serverAssemblyDir, string.Format("{0}.{1}.tar.gz", packageId, version));
            // An existing file is reused as is; a failed conversion removes its partly written
            // file so it is not served.
            if (!File.Exists(tarPackageFile))
            {
                try
                {
                    // The zip is streamed into a file created or truncated at the cache path, and
                    // both streams are closed before that file is reopened below.
                    using (var zipPackageStream = GetBundlePackageFileAsZip(packageId))
                    using (var tarPackageStream = new FileStream(tarPackageFile, FileMode.Create))
                    {
                        ZipToTarConverter.Convert(zipPackageStream, tarPackageStream);
                    }
                }
                catch
                {
                    File.Delete(tarPackageFile);
                    throw;
                }
            }

            // The caller owns the returned stream and must dispose it.
            return new FileStream(tarPackageFile, FileMode.Open);
        }

        IPackage GetLatestPackageFromCustomDirectory(string packageId)
        {
            // Versions are ordered descending so the highest is taken; if none are found this
            // throws instead of falling back to the default package.
            var package = new FastLocalPackageRepository(CustomPackageDirectory).FindPackagesById(packageId).OrderByDescending(o => o.Version).FirstOrDefault();
            if (package == null)
                throw new Exception(string.Format("No versions of the package '{0}' could be found under the custom Tentacle package directory, '{1}'", packageId, CustomPackageDirectory));
            return package;
        }

        string[] GetPackageVersionsToKeepFromCustomDirectory(string packageId, int take)
        {
            return new FastLocalPackageRepository(CustomPackageDirectory)
                .FindPackagesById(packageId)
                .OrderByDescending(o => o.Version)
                .Take(take)
                .Select(p => p.Version)
                .Select(p => p.ToString())
                .ToArray();
        }

        IPackage GetDefaultPackage(string packageId)
        {
            // The default package is the file named by the id and Constants.PackageExtension in
            // the server assembly's directory.
            return new ZipPackage(Path.Combine(Path.GetDirectoryName(CalvaDorServer.Assembly.FullLocalPath()), packageId + Constants.PackageExtension));
        }

        public IPackageExtractor GetPackageExtractor()
        {
            return packageExtractor.GetExtractor(Constants.PackageExtension);
        }

        public void Save()
        {
            settings.Save();
        }
    }
}
