/*
 * Indexes tool packages found as zip files in one folder and serves them, always choosing the
 * highest version of a requested package id. ToolsPackageStore scans the folder once at
 * construction into a list of ToolPackageEntry records, each pairing a PlatformPackage parsed from
 * the file name with the file path. ToolPackageReader opens a selected entry and hands the
 * conversion to the bundled package store cache. For zip output it adds a generated .nuspec entry
 * and re-saves the archive, and for any other compression it converts the zip to tar.gz.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Writers;
using SharpCompress.Writers.Zip;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class ToolsPackageStore
    {
        public const string ToolsFolderName = "tools";
        private readonly ToolPackageReader packageReader;
        /// <summary>
        /// Filled once in the constructor and never changed afterwards, so files added to the
        /// folder later are not seen by this instance.
        /// </summary>
        private readonly List<ToolPackageEntry> packages = new List<ToolPackageEntry>();

        public ToolsPackageStore(string folderPath, ToolPackageReader packageReader)
        {
            this.packageReader = packageReader;
            Initialise(folderPath);
        }

        private void Initialise(string toolsPath)
        {
            // A missing folder leaves the store empty instead of failing; every lookup then
            // reports not found.
            if (!Directory.Exists(toolsPath))
                return;

            foreach (var file in Directory.EnumerateFiles(toolsPath, "*.zip"))
            {
                // A zip whose name cannot be parsed into id and version stops construction with an
                // exception.
                var package = PlatformPackage.TryParseFrom(Path.GetFileName(file));
                if (package == null)
                    throw new Exception($"Unable to extract version from {file} tool package.");

                packages.Add(new ToolPackageEntry(package, file));
            }
        }

        /// <summary>
        /// Reports the highest version held for the id, or false with a null version when none is
        /// held.
        /// </summary>
        public bool TryGetLatestVersion(string packageId, out string version)
        {
            var package = GetLatest(packageId);
            if (package == null)
            {
                version = null;
                return false;
            }
            version = package.Package.Version;
            return true;
        }

        public bool TryOpenPackageStream(IDeploymentPackageVersion deploymentPackageVersion, CompressionType compressionType, ITaskLog taskLog, out Stream stream)
        {
            // Only the requested PackageId is used; the highest version with that id is opened,
            // whatever version was asked for.
            var package = GetLatest(deploymentPackageVersion.PackageId);
            if (package != null)
                return packageReader.TryOpenPackageStream(package, compressionType, taskLog, out stream);
            stream = null;
            return false;
        }

        /// <summary>
        /// Matches the id exactly and orders versions with SemanticVersionComparer, highest first;
        /// returns null when no entry has the id.
        /// </summary>
        private ToolPackageEntry GetLatest(string packageId)
        {
            return packages.Where(x => x.Package.PackageId == packageId)
                           .OrderByDescending(x => x.Package.Version, new SemanticVersionComparer())
                           .FirstOrDefault();
        }

        public IEnumerable<AvailablePackageVersion> GetPackageVersions()
        {
            // Lists entries of all ids together, ordered by version with the highest first.
            return packages.OrderByDescending(x => x.Package.Version, new SemanticVersionComparer())
                           .Select(p => new AvailablePackageVersion(p.Package.PackageId, p.Package.Version));
        }
    }

    public class ToolPackageReader
    {
        private readonly IBundledPackageStoreCache packageStoreCache;

        public ToolPackageReader(IBundledPackageStoreCache packageStoreCache)
        {
            this.packageStoreCache = packageStoreCache;
        }
        
        /// <summary>
        /// The source zip is closed when this method returns, so the cache's factory must finish
        /// reading it before then; the method reports true whenever no exception propagates.
        /// </summary>
        public bool TryOpenPackageStream(ToolPackageEntry toolPackageEntry, CompressionType compressionType, ITaskLog taskLog, out Stream stream)
        {
            using (var originalStream = File.OpenRead(toolPackageEntry.Path))
            {
                stream = FormatNugetStream(toolPackageEntry.Package, compressionType, originalStream, packageStoreCache, taskLog);
                return true;
            }
        }

        /// <summary>
        /// The nuspec is built from the package id and version and is added only on the zip path.
        /// </summary>
        public static Stream FormatNugetStream(PlatformPackage package, CompressionType targetCompressionType, Stream inputStream,
            IBundledPackageStoreCache packageStoreCache, ITaskLog taskLog)
        {
            var nuspec = NuspecFormatter.GetNuspec(package);

            if (targetCompressionType != CompressionType.Zip)
            {
                // Any non-zip target is cached as tar.gz, converted straight from the source zip
                // with no nuspec added.
                return packageStoreCache.GetOrCreate(package.PackageId, package.Version, CompressionType.TarGz,
                    destStream => Octopus.Core.Packages.PackageConversion.Archives.ZipTools.ConvertZipToTarGz(inputStream, destStream),
                    taskLog);
            }

            return packageStoreCache.GetOrCreate(package.PackageId, package.Version, CompressionType.Zip, destStream =>
            {
                // The nuspec text is written and flushed before the archive reads it, and this
                // stream stays open until SaveTo has written the archive.
                using (var stream = new MemoryStream())
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(nuspec);
                    writer.Flush();
                    // Opens the source zip so its existing entries are copied into the saved
                    // archive alongside the nuspec.
                    using (var archive = (ZipArchive)ZipArchive.OpenArchive(inputStream))
                    {
                        // The entry is named PackageId + .nuspec at the archive root.
                        archive.AddEntry(package.PackageId + ".nuspec", stream);

                        // Deflate at the fastest level, trading compressed size for build time of
                        // the cached zip.
                        var zipWriterOptions = new ZipWriterOptions(SharpCompress.Common.CompressionType.Deflate, CompressionLevel.BestSpeed);

                        archive.SaveTo(destStream, zipWriterOptions);
                    }
                }
            }, taskLog);
        }
    }
    
    /// <summary>
    /// Pairs the parsed package identity with the path of the zip file it came from.
    /// </summary>
    public class ToolPackageEntry
    {
        public ToolPackageEntry(PlatformPackage package, string path)
        {
            Package = package;
            Path = path;
        }

        public PlatformPackage Package { get; }
        public string Path { get; }
    }
}
