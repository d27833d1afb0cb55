/*
 * Serves Calamari packages from the consolidated package: versions come from its index, and
 * streams are archives built by extracting one package's files. The building happens only inside
 * the cache callback, so extraction and archive writing run once per package id, version and
 * compression until the cached file is removed. Zip output, and None output written as an
 * uncompressed zip, gets a generated .nuspec when the index entry is not a nupkg. Tar.gz output
 * gets only the extracted files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Octopus.Calamari.ConsolidatedPackage.Api;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using Octopus.Time;
using SharpCompress.Common.Tar.Headers;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Writers;
using SharpCompress.Writers.Tar;
using SharpCompress.Writers.Zip;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class ConsolidatedPackageBundledPackageSource
    {
        private readonly IConsolidatedPackageProvider consolidatedPackageProvider;
        private readonly IBundledPackageStoreCache bundledPackageStoreCache;
        private readonly IClock clock;

        public ConsolidatedPackageBundledPackageSource(IConsolidatedPackageProvider consolidatedPackageProvider, IBundledPackageStoreCache bundledPackageStoreCache, IClock clock)
        {
            this.consolidatedPackageProvider = consolidatedPackageProvider;
            this.bundledPackageStoreCache = bundledPackageStoreCache;
            this.clock = clock;
        }

        public string GetVersion(CalamariFlavour calamariFlavour)
        {
            return GetEntryFromIndex(calamariFlavour).Version;
        }

        /// <summary>
        /// Each index entry becomes an AvailablePackageVersion carrying its package id and version,
        /// with no filtering by flavour.
        /// </summary>
        public IEnumerable<AvailablePackageVersion> GetPackageVersions()
        {
            return consolidatedPackageProvider.GetConsolidatedPackage()!.Index.GetAvailablePackages().Select(pv => new AvailablePackageVersion(pv.PackageId, pv.Version));
        }

        /// <summary>
        /// The version is looked up from the index by flavour rather than taken from
        /// calamariPackage, so the cache file name follows whatever the consolidated package
        /// currently holds.
        /// </summary>
        public Stream OpenPackageStream(CalamariPackage calamariPackage, CompressionType compressionType, ITaskLog taskLog)
        {
            return bundledPackageStoreCache.GetOrCreate(
                calamariPackage.Id,
                GetVersion(calamariPackage.Flavour),
                compressionType,
                s => CreateArchive(calamariPackage, s, compressionType),
                taskLog);
        }

        IConsolidatedPackageIndex.Package GetEntryFromIndex(CalamariFlavour calamariFlavour)
        {
            return consolidatedPackageProvider.GetConsolidatedPackage().Index.GetPackage(calamariFlavour.Id);
        }

        /// <summary>
        /// Writes into the cache's open file stream. Each writer is disposed before the method
        /// returns, so the archive is finished before GetOrCreate reopens the file for reading.
        /// </summary>
        void CreateArchive(CalamariPackage calamariPackage, Stream stream, CompressionType compressionType)
        {
            switch (compressionType)
            {
                case CompressionType.Zip:
                case CompressionType.None:
                    // None still produces a zip container but stores the entries without
                    // compression; Zip deflates them at BestSpeed.
                    using (var dest = new ZipWriter(stream, new ZipWriterOptions(compressionType == CompressionType.None ? SharpCompress.Common.CompressionType.None : SharpCompress.Common.CompressionType.Deflate, CompressionLevel.BestSpeed)))
                    {
                        PopulateArchive(calamariPackage, (name, size, source) => dest.Write(name, source));
                        var entry = GetEntryFromIndex(calamariPackage.Flavour);
                        // The .nuspec is written after the extracted entries and named from the
                        // index entry; for example, id "X" and version "1.0" give "X.1.0.nuspec".
                        if (!entry.IsNupkg)
                        {
                            WriteFakeNuspec(entry, dest);
                        }
                    }

                    break;

                case CompressionType.TarGz:
                {
                    using var dest = new TarWriter(stream, new TarWriterOptions(SharpCompress.Common.CompressionType.GZip, true, TarHeaderWriteFormat.GNU_TAR_LONG_LINK));

                    // Tar headers take each entry's size, and every entry gets the clock's current
                    // UTC time as its timestamp.
                    PopulateArchive(calamariPackage, (name, size, source) => dest.Write(name, source, clock.GetUtcTime().DateTime, size));
                    break;
                }
                    
                default:
                    // Any other enum value is rejected before anything is written, and the cache's
                    // catch block then deletes the empty file.
                    throw new ArgumentOutOfRangeException(nameof(compressionType), compressionType, null);
            }
        }

        private void PopulateArchive(CalamariPackage package, Action<string, long, Stream> write)
        {
            var flavour = package.Flavour.Id;
            // Package ids must start with the flavour's Id; the prefix and the surrounding dots
            // are removed. For example, flavour "Flav" and id "Flav.linux-x64" give "linux-x64".
            // An id shorter than the flavour makes Substring throw.
            var packageId = package.Id.Substring(flavour.Length).Trim('.');

            // Each extracted entry is passed straight to the writer callback as its name, size and
            // source stream.
            foreach (var (name, size, source) in consolidatedPackageProvider.GetConsolidatedPackage().ExtractCalamariPackage(flavour, packageId))
            {
                write(name, size, source);
            }
        }
        
        private void WriteFakeNuspec(IConsolidatedPackageIndex.Package entry, ZipWriter dest)
        {
            var nuspecBody = @$"<?xml version=""1.0"" encoding=""utf-8""?>
<package xmlns=""http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd"">
    <metadata>
        <id>{entry.PackageId}</id>
        <version>{entry.Version}</version>
        <description></description>
        <authors></authors>
    </metadata>
</package>";
            
            // The XML text is encoded as UTF-8 and written as a single archive entry.
            using var ms = new MemoryStream(Encoding.UTF8.GetBytes(nuspecBody));
            dest.Write(entry.PackageId + "." + entry.Version + ".nuspec", ms);
        }
    }
}
