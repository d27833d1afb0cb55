/*
 * Unpacks bundled Calamari packages into a folder under the home directory, once for each version,
 * and then removes old versions. Upgrade names the folder after the first bundle's version, takes
 * a machine-wide mutex named after that folder, and does nothing more if a Success.txt marker is
 * already there. Otherwise it extracts each bundle into that same folder, writes the marker, and
 * runs the retention step while still holding the mutex. The marker is written last, so if an
 * extraction throws, no marker exists and the next call extracts again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Octopus.Shared;
using Octopus.Diagnostics;
using Octopus.Shared.Configuration;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Packages;
using Octopus.Shared.Util;
using Octopus.Worker.Common;

namespace CalvaDor.Orchestration.Calamari
{
    public class LocalCalamari : ILocalCalamari
    {
        readonly ILog log = Octopus.Shared.Diagnostics.Log.Octopus();
        readonly IOctopusFileSystem fileSystem;
        readonly IBundledPackageStore bundledPackageStore;
        readonly IHomeConfiguration homeConfiguration;
        readonly IMachineWideMutex machineWideMutex;

        public LocalCalamari(IOctopusFileSystem fileSystem, IBundledPackageStore bundledPackageStore, IHomeConfiguration homeConfiguration, IMachineWideMutex machineWideMutex)
        {
            // Construction throws ArgumentException when ApplicationSpecificHomeDirectory is null,
            // even though every later path is built from HomeDirectory.
            if (homeConfiguration.ApplicationSpecificHomeDirectory == null) throw new ArgumentException($"{GetType().Name} cannot function without the HomeDirectory configured.", nameof(homeConfiguration));

            this.fileSystem = fileSystem;
            this.bundledPackageStore = bundledPackageStore;
            this.homeConfiguration = homeConfiguration;
            this.machineWideMutex = machineWideMutex;
        }

        public void UpgradeCalamari(CancellationToken cancellationToken)
        {
            Upgrade("Local", new [] { "Calamari" }, cancellationToken);
        }

        public void UpgradeCalamariAzure(CancellationToken cancellationToken)
        {
            // Both bundles are extracted into one folder, which is named after the Calamari.Azure
            // version because the first bundle sets the folder.
            Upgrade("Azure", new[] { "Calamari.Azure", "Octopus.Dependencies.AzureCmdlets" }, cancellationToken);
        }

        void Upgrade(string packageName, string[] bundles, CancellationToken cancellationToken)
        {
            // A null or empty list is rejected before any path is built, because the first bundle
            // decides the target folder.
            if(bundles.IsNullOrEmpty()) throw new ArgumentException("Provide at least one bundle to upgrade as part of Calamari.", nameof(bundles));

            var targetBundle = bundles.First();
            // Example: with HomeDirectory /h, packageName Local and Calamari at version V, the
            // folder is /h/Calamari/Local/V.
            var directoryForCalamariPackage = Path.Combine(homeConfiguration.HomeDirectory,
                "Calamari", packageName, bundledPackageStore.GetVersion(targetBundle));

            // The mutex is named after the folder path, so two processes unpacking the same
            // version wait for each other while different versions do not; the cancellation token
            // is passed to that wait.
            using (machineWideMutex.Acquire(directoryForCalamariPackage, $"Another process is upgrading Calamari in {directoryForCalamariPackage}", cancellationToken))
            {
                if (fileSystem.FileExists(Path.Combine(directoryForCalamariPackage, "Success.txt")))
                    return;

                foreach (var bundle in bundles)
                {
                    log.Info($"Unpacking {bundle} version {bundledPackageStore.GetVersion(bundle)} to '{directoryForCalamariPackage}'");
                    using (var stream = bundledPackageStore.OpenPackageStream(bundle, CompressionType.Zip))
                    {
                        bundledPackageStore.GetPackageExtractor().Install(stream, directoryForCalamariPackage, log, false);
                    }
                }
                fileSystem.OverwriteFile(Path.Combine(directoryForCalamariPackage, "Success.txt"), "");
                
                // Cleanup runs only after a fresh unpack, never when the marker check returns
                // early.
                ApplyCalamariRetentionPolicy();
            }
        }

        void ApplyCalamariRetentionPolicy()
        {
            log.Verbose("Cleaning up old versions of Calamari...");

            DeleteCalamariFolders(GetCalamariVersionsToDelete());
        }

        /// <summary>
        /// Both branches list folders under Calamari/Azure only and compare whole path strings, so
        /// a folder is kept only when its path exactly equals one built here; Except is lazy and is
        /// evaluated inside the deletion loop.
        /// </summary>
        IEnumerable<string> GetCalamariVersionsToDelete()
        {
            if (bundledPackageStore.UsesCustomPackageDirectory)
            {
                // When a custom package directory is used, the store's GetVersionsToKeep, called
                // with a count of 2, decides which Calamari.Azure folders survive.
                var versionsWeShouldKeep = bundledPackageStore.GetVersionsToKeep("Calamari.Azure", 2);
                log.Verbose($"Custom builds of Calamari used, keeping the last ${versionsWeShouldKeep.Length} Calamari versions...");
                
                return fileSystem.EnumerateDirectories(Path.Combine(homeConfiguration.HomeDirectory, "Calamari", "Azure"))
                    .Except(versionsWeShouldKeep.Select(v => Path.Combine(homeConfiguration.HomeDirectory, "Calamari", "Azure", v)).ToList());
            }
            else
            {
                // Otherwise only the bundled Calamari.Azure version survives; with /h and version
                // V, every other folder under /h/Calamari/Azure is removed.
                var currentCalamariVersion = bundledPackageStore.GetVersion("Calamari.Azure");
                log.Verbose($"Keeping only latest Calamari version {currentCalamariVersion}...");

                return fileSystem.EnumerateDirectories(Path.Combine(homeConfiguration.HomeDirectory, "Calamari", "Azure"))
                    .Except(new[] {Path.Combine(homeConfiguration.HomeDirectory, "Calamari", "Azure", currentCalamariVersion)});
            }
        }

        void DeleteCalamariFolders(IEnumerable<string> calamariFoldersToDelete)
        {
            foreach (var folderToDelete in calamariFoldersToDelete)
            {
                log.Verbose($"Removing {folderToDelete}...");
                fileSystem.DeleteDirectory(folderToDelete, DeletionOptions.TryThreeTimesIgnoreFailure);
            }
        }
    }
}
