/*
 * Locates the package bundle that is shipped to deployment targets and exposes it as a version
 * string or a stream. A custom package directory read from the key-value settings takes priority,
 * and the highest-versioned package with the configured id there is chosen. Otherwise the package
 * file beside the server assembly is used. Streams come out as the zip package itself or, for any
 * other compression type, converted in memory to a gzipped tar.
 */
using System;
using System.IO;
using System.Linq;
using NuGet;
using Octopus.Shared.Configuration;
using Octopus.Shared.PackageConversion.Archives;
using Octopus.Core.Packages;
using Octopus.Shared.Util;
using Octopus.Worker.Tentacles;

namespace CalvaDor.Orchestration.Calamari
{
    public class CalamariBundleConfiguration : ITentacleBundleConfiguration, IModifiableConfiguration, ICalamariBundle
    {
        const string PackageId = "Calamari";
        readonly IKeyValueStore settings;

        public CalamariBundleConfiguration(IKeyValueStore settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// An empty or whitespace value, the default when unset, means no custom directory. Each
        /// read goes to the settings store, so a change takes effect on the next call.
        /// </summary>
        public string CustomCalamariPackageDirectory
        {
            get { return settings.Get("Octopus.Deployment.CustomCalamariPackageDirectory", string.Empty); }
            set { settings.Set("Octopus.Deployment.CustomCalamariPackageDirectory", value); }
        }

        public string GetBundleVersion()
        {
            if (!string.IsNullOrWhiteSpace(CustomCalamariPackageDirectory))
                return GetLatestPackageFromCustomDirectory().Version.ToString();
            else
                return GetDefaultPackage().Version.ToString();
        }

        public Stream GetBundlePackageFile(CompressionType compressionType = CompressionType.Zip)
        {
            // Every value other than Zip takes the tar path, not just one specific tar type.
            if (compressionType != CompressionType.Zip) return GetBundlePackageFileAsTar();

            return GetBundlePackageFileAsZip();
        }

        Stream GetBundlePackageFileAsZip()
        {
            if (!string.IsNullOrWhiteSpace(CustomCalamariPackageDirectory))
                return GetLatestPackageFromCustomDirectory().GetStream();
            else
                return GetDefaultPackage().GetStream();
        }

        /// <summary>
        /// Finish flushes the gzip trailer without closing memoryStream, so the stream can still be
        /// returned. Its position is rewound to the start before it is returned.
        /// </summary>
        Stream GetBundlePackageFileAsTar()
        {
            var memoryStream = new MemoryStream();

            var gzipStream = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(memoryStream);

            // The whole converted bundle is held in the MemoryStream, so memory use grows with the
            // package size.
            ZipToTarConverter.Convert(GetBundlePackageFileAsZip(), gzipStream, null);

            gzipStream.Finish();
            memoryStream.Position = 0;

            return memoryStream;
        }

        IPackage GetLatestPackageFromCustomDirectory()
        {
            var repository = new FastLocalPackageRepository(CustomCalamariPackageDirectory);

            // A new repository is created on each call. Sorting by version descending makes the
            // first entry the highest version present.
            var packagesFromCustomDirectory = repository
                                                  .FindPackagesById(PackageId)
                                                  .OrderByDescending(o => o.Version);

            var package = packagesFromCustomDirectory.FirstOrDefault();

            // When no matching package exists, this throws rather than falling back to the default
            // package, so a misconfigured directory fails the request.
            if (package == null)
                throw new Exception(string.Format("No versions of the package '{0}' could be found under the custom Tentacle package directory, '{1}'", PackageId, CustomCalamariPackageDirectory));

            return package;
        }

        IPackage GetDefaultPackage()
        {
            // The default package is a fixed file name in the server assembly's directory, so it
            // follows the installation location.
            var nugetPackagePath = Path.Combine(Path.GetDirectoryName(CalvaDorServer.Assembly.FullLocalPath()), "Calamari.nupkg");
            return new ZipPackage(nugetPackagePath);
        }

        public void Save()
        {
            // Forwards to the settings store, which writes out values changed through the
            // CustomCalamariPackageDirectory setter.
            settings.Save();
        }
    }
}
