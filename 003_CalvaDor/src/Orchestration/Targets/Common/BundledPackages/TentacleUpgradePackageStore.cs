/*
 * Serves the bundled Tentacle cross-platform package and single files from inside it. The full
 * package stream comes from the program directory source. A configured custom directory source
 * takes priority for the version and for the archive that single files are extracted from, with
 * the program directory as fallback. Requested files are extracted into the upgrade cache folder
 * on first use and read from there afterwards, so later requests reuse the extracted copy until
 * the cache is cleaned.
 */
using System;
using System.IO;
using System.IO.Compression;
using Octopus.Core.Packages.NuGet;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class TentacleUpgradePackageStore : ITentacleUpgradePackageStore
    {
        /// <summary>
        /// Package id looked up in both sources and used as the lock object for extraction.
        /// </summary>
        public const string BundledTentaclePackageName = "Octopus.Tentacle.CrossPlatformBundle";

        private readonly CustomDirectoryBundledPackageSourceBase customDirectorySource;
        private readonly ProgramDirectoryBundledPackageSourceBase programDirectorySource;
        private readonly ITentacleUpgradePackageCache bundleCache;
        private readonly IOctopusFileSystem fileSystem;

        public TentacleUpgradePackageStore(ProgramDirectoryBundledPackageSourceBase programDirectorySource,
            ITentacleUpgradePackageCache bundleCache,
            CustomDirectoryBundledPackageSourceBase customDirectorySource,
            IOctopusFileSystem fileSystem)
        {
            this.bundleCache = bundleCache;
            this.customDirectorySource = customDirectorySource;
            this.fileSystem = fileSystem;
            this.programDirectorySource = programDirectorySource;
        }

        public Stream OpenTentaclePackageStream(ITaskLog taskLog)
        {
            // Reads the program directory copy as a zip even when a custom directory is
            // configured; a missing package throws.
            if (!programDirectorySource.TryOpenPackageStream(BundledTentaclePackageName, CompressionType.Zip, taskLog, out Stream stream))
                throw new Exception("Bundled Tentacle not found");

            return stream;
        }

        public Stream OpenTentacleUpgradeFileStreamFromBundle(string file)
        {
            // The file name is combined with the cache folder and made absolute, so the same name
            // maps to the same cached path on every call.
            var extractedFilePath = Path.GetFullPath(Path.Combine(bundleCache.Directory, file));

            // Locking on the constant name serialises the exists check and the extraction, so two
            // concurrent requests cannot both extract to one path; the string is interned, so any
            // other lock on the same literal shares this lock.
            lock (BundledTentaclePackageName)
            {
                // Extraction happens only when the file is absent, so an already extracted copy is
                // reused until the cache is cleaned.
                if (!fileSystem.FileExists(extractedFilePath))
                    ExtractFileFromNuGetArchive(BundledTentaclePackageName, file, extractedFilePath);

                return File.OpenRead(extractedFilePath);
            }
        }

        public string GetTentacleVersion()
        {
            // A custom directory copy wins when configured and present; otherwise the program
            // directory is asked, and absence from both throws.
            if (customDirectorySource.IsConfigured && customDirectorySource.TryGetVersion(BundledTentaclePackageName, out var version))
            {
                return version!;
            }

            programDirectorySource.TryGetVersion(BundledTentaclePackageName, out version);
            return version ?? throw new Exception("Bundled Tentacle not found");
        }

        private void ExtractFileFromNuGetArchive(string archiveName, string file, string extractedFilePath)
        {
            var bundledPackageFile = GetPackage(archiveName);
            if (bundledPackageFile == null)
            {
                throw new Exception("Bundled archive " + archiveName + " not found");
            }
            
            // The target folder is created first because ExtractToFile does not create
            // directories.
            fileSystem.EnsureDirectoryExists(Path.GetDirectoryName(extractedFilePath) ?? throw new InvalidOperationException($"Unable to retrieve directory for {extractedFilePath}."));

            // A file name with no matching entry throws; ExtractToFile without overwrite would
            // also throw on an existing file, which the lock and exists check prevent.
            using var archive = ZipFile.OpenRead(bundledPackageFile.FilePath);
            (archive.GetEntry(file) ?? throw new InvalidOperationException($"Unable to find file {file} in archive {archiveName}")).ExtractToFile(extractedFilePath);
        }

        FileSystemNuGetPackage? GetPackage(string archiveName)
        {
            // The custom directory is tried first only when configured; the program directory is
            // used when that yields no package.
            FileSystemNuGetPackage? package = null;
            if (customDirectorySource.IsConfigured)
            {
                package = customDirectorySource.GetPackage(archiveName);
            }
            package ??= programDirectorySource.GetPackage(archiveName);
            return package;
        }
    }
}
