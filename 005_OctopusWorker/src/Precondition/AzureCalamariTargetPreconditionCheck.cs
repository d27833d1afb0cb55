/*
 * Checks for the Azure flavour of Calamari under the TentacleHome directory and installs it when
 * it is missing. ScriptFragment is PowerShell. It looks for a Success.txt marker in the versioned
 * folder. If the marker is absent, it prints the upgrade-required service message and sets
 * $PreconditionFailed. ResolvePreconditionFailure extracts the Calamari.Azure and Azure cmdlets
 * bundles into that folder under a machine-wide mutex, and it writes the marker last.
 */
using System;
using System.IO;
using EnsureThat;
using Octopus.Diagnostics;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Precondition
{
    public class AzureCalamariTargetPreconditionCheck : CalamariTargetPreconditionCheck
    {
        private static readonly ILog log = Octopus.Shared.Diagnostics.Log.Octopus();
        private readonly IMachineWideMutex machineWideMutex;
        private readonly ITaskContext taskContext;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IBundledPackageStore bundledPackageStore;

        public AzureCalamariTargetPreconditionCheck(IBundledPackageStore bundledPackageStore, IMachineWideMutex machineWideMutex,
            ITaskContext taskContext, IOctopusFileSystem fileSystem)
        {
            EnsureArg.IsNotNull(machineWideMutex, nameof(machineWideMutex));
            EnsureArg.IsNotNull(taskContext, nameof(taskContext));
            EnsureArg.IsNotNull(fileSystem, nameof(fileSystem));
            EnsureArg.IsNotNull(bundledPackageStore, nameof(bundledPackageStore));
            this.machineWideMutex = machineWideMutex;
            this.taskContext = taskContext;
            this.fileSystem = fileSystem;
            this.bundledPackageStore = bundledPackageStore;
        }

        public override string FailedMessage => null;

        /// <summary>
        /// The first two pieces are plain strings, so `${env:TentacleHome}` and
        /// `{{CalamariVersion}}` reach the script literally. Only the last piece is interpolated,
        /// and there `}}` becomes a single closing brace.
        /// </summary>
        public override string ScriptFragment => 
            "if ((Test-Path \""+
            "${env:TentacleHome}\\Calamari\\Azure\\{{CalamariVersion}}\\Success.txt\") -eq $false)\r\n{\r\n" +
            $"\tWrite-Host \"##octopus[{FailedServiceMessage}]\"\r\n\t$PreconditionFailed=1\r\n}}";

        public override ScriptResult ResolvePreconditionFailure()
        {
            // Path.Combine throws if the TentacleHome variable is unset. The last folder name is
            // the bundled Calamari.Azure version.
            var unpackDirectory = Path.Combine(Environment.GetEnvironmentVariable("TentacleHome"),
                "Calamari", "Azure", bundledPackageStore.GetVersion("Calamari.Azure"));

            // The mutex is keyed on the folder path, so processes unpacking the same version wait
            // for each other. The marker check must stay inside the lock so that a waiting process
            // sees work another process has already finished.
            using (machineWideMutex.Acquire(unpackDirectory, $"Another process is updating Calamari in {unpackDirectory}", taskContext.CancellationToken))
            {
                // Some tentacle has already done the upgrade
                if (fileSystem.FileExists(Path.Combine(unpackDirectory, "Success.txt")))
                    return ScriptResult.Nothing();

                log.Info($"Unpacking Calamari version {bundledPackageStore.GetVersion("Calamari.Azure")} to '{unpackDirectory}'");

                using (var package = bundledPackageStore.OpenPackageStream("Calamari.Azure", CompressionType.Zip))
                    bundledPackageStore.GetPackageExtractor().Install(package, unpackDirectory, log, true);

                log.Info($"Unpacking Azure Cmdlets version {bundledPackageStore.GetVersion("Octopus.Dependencies.AzureCmdlets")} to '{unpackDirectory}'");
                using (var package = bundledPackageStore.OpenPackageStream("Octopus.Dependencies.AzureCmdlets", CompressionType.Zip))
                    bundledPackageStore.GetPackageExtractor().Install(package, unpackDirectory, log, false);

                // The marker is written only after both extractions return. If an extraction
                // throws, no marker is left, and the next run repeats the unpack.
                fileSystem.OverwriteFile(Path.Combine(unpackDirectory, "Success.txt"), "");

                return ScriptResult.Nothing();
            }
        }
    }
}
