/*
 * Keeps generated package archives as files in a subdirectory of the home cache directory and
 * hands out read-only streams over them. GetOrCreate holds a process-wide mutex keyed on the
 * target file path while it checks for the file. If the file is absent, it clears older versions
 * of the same package and lets the caller's callback write the new archive. The read stream is
 * opened after the mutex is released, and any failure deletes the file so a partial archive is not
 * served later.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Octopus.Core.Threading;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Common.BundledPackages
{
    public class BundledPackageStoreCache : IBundledPackageStoreCache
    {
        public const string CacheSubDir = "BundledPackageStoreCache";

        private readonly IOctopusFileSystem fileSystem;
        private readonly IProcessWideMutex processWideMutex;

        private readonly string cacheDirectory;

        public BundledPackageStoreCache(IOctopusFileSystem fileSystem, IHomeConfiguration homeConfiguration, IProcessWideMutex processWideMutex)
        {
            this.fileSystem = fileSystem;
            this.processWideMutex = processWideMutex;
            this.cacheDirectory = fileSystem.GetFullPath(Path.Combine(homeConfiguration.CacheDirectory, CacheSubDir));
        }

        /// <summary>
        /// For example, packageId "Foo", version "1.2.3" and TarGz give "Foo.1.2.3.tgz". Every
        /// other compression type, None included, gets the "zip" extension.
        /// </summary>
        public Stream GetOrCreate(string packageId, string version, CompressionType compressionType, Action<Stream> createPackage, ITaskLog taskLog)
        {
            string extension = compressionType == CompressionType.TarGz ? "tgz" : "zip";

            var packageNameOnDisk = $"{packageId}.{version}.{extension}";
            var fullPackagePath = Path.Combine(this.cacheDirectory, packageNameOnDisk);

            try
            {
                using (processWideMutex.Acquire(fullPackagePath, CancellationToken.None, taskLog))
                {
                    if (!fileSystem.FileExists(fullPackagePath))
                    {
                        fileSystem.EnsureDirectoryExists(cacheDirectory);

                        // Remove matching packages first, because if we are upgrading, we only support 1 version in 
                        // the cache at a time. That's OK because we don't support downgrades
                        RemoveAllVersionsOfPackage(packageId, extension);

                        // This stream is disposed at the end of the if block, still inside the
                        // mutex, so the archive is closed before any other waiter sees that the
                        // file exists.
                        using var stream = fileSystem.OpenFile(fullPackagePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
                        
                        createPackage(stream);
                    }
                }

                // FileShare.Read lets several callers read the same cached file at once.
                return fileSystem.OpenFile(fullPackagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch
            {
                // Runs for any exception, including one from the callback or from the final open.
                // Deletion is tried three times and its own failures are ignored, so the original
                // exception is what gets rethrown.
                fileSystem.DeleteFile(fullPackagePath, DeletionOptions.TryThreeTimesIgnoreFailure);
                throw;
            }
        }

        private void RemoveAllVersionsOfPackage(string packageId, string extension)
        {
            // With id "Foo" and extension "zip", the pattern matches "Foo.1.2.3.zip" but not
            // "Foo.Bar.1.zip", because a digit must follow the id's dot. The pattern is unanchored
            // and is tested against each enumerated path.
            var packageRegex = new Regex(Regex.Escape(packageId) + @"\.[0-9].+\." + extension);
            var matchingPackageFiles = fileSystem.EnumerateFiles(cacheDirectory);
            foreach (var item in matchingPackageFiles)
            {
                if (packageRegex.IsMatch(item))
                {
                    fileSystem.DeleteFile(item);
                }
            }
        }
    }
}
