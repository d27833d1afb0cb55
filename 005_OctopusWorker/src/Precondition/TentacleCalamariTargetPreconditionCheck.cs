/*
 * Checks a Tentacle for the bundled Calamari version and pushes that version when it is missing.
 * The PowerShell fragment tests for Success.txt in the versioned Calamari folder under
 * TentacleHome and reports the upgrade-required service message when the file is absent.
 * ResolvePreconditionFailure holds a per-machine mutex while it works. It starts the up-to-date
 * script through the script service and waits for it with the observer. If that message appears,
 * it extracts the Calamari zip package and retries on failure.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Octopus.Worker.Tentacles;
using EnsureThat;

namespace Octopus.Worker.Precondition
{
    internal class TentacleCalamariTargetPreconditionCheck : CalamariTargetPreconditionCheck
    {
        private readonly IMachineWideMutex machineWideMutex;
        private readonly ITaskContext taskContext;
        private readonly Machine machine;
        private readonly ITentacleCommandFactory commandFactory;
        private readonly IScriptObserver observer;
        private readonly IScriptService scripts;
        private readonly IBundledPackageStore bundledPackageStore;

        public TentacleCalamariTargetPreconditionCheck(IBundledPackageStore bundledPackageStore, IMachineWideMutex machineWideMutex, ITaskContext taskContext,
            Machine machine, ITentacleCommandFactory commandFactory, IScriptObserver observer, IScriptService scripts)
        {
            EnsureArg.IsNotNull(machineWideMutex, nameof(machineWideMutex));
            EnsureArg.IsNotNull(taskContext, nameof(taskContext));
            EnsureArg.IsNotNull(machine, nameof(machine));
            EnsureArg.IsNotNull(commandFactory, nameof(commandFactory));
            EnsureArg.IsNotNull(observer, nameof(observer));
            EnsureArg.IsNotNull(scripts, nameof(scripts));
            EnsureArg.IsNotNull(bundledPackageStore, nameof(bundledPackageStore));
            this.machineWideMutex = machineWideMutex;
            this.taskContext = taskContext;
            this.machine = machine;
            this.commandFactory = commandFactory;
            this.observer = observer;
            this.scripts = scripts;
            this.bundledPackageStore = bundledPackageStore;
        }

        public override string FailedMessage => $"This server does not have version {bundledPackageStore.GetVersion("Calamari")} of the Calamari package. It will be pushed automatically.";

        /// <summary>
        /// The whole string is interpolated, so `${{env:TentacleHome}}` becomes
        /// `${env:TentacleHome}` and `{{{{CalamariVersion}}}}` becomes `{{CalamariVersion}}`. This
        /// gives the same token form as the Azure check.
        /// </summary>
        public override string ScriptFragment => 
            $"if ((Test-Path \"${{env:TentacleHome}}\\Calamari\\{{{{CalamariVersion}}}}\\Success.txt\") -eq $false)\r\n{{\r\n\tWrite-Host \"##octopus[{FailedServiceMessage}]\"\r\n" +
            $"\t$PreconditionFailed=1\r\n}}";

        public override ScriptResult ResolvePreconditionFailure()
        {
            // The key has the same form as in the SSH check, so a Tentacle upgrade and an SSH
            // upgrade for one machine Id exclude each other.
            using (machineWideMutex.Acquire($"Calamari.Upgrade.{machine.Id}", $"A calamari upgrade for {machine.Name} is already in progress.", taskContext.CancellationToken))
            {
                var ticket = scripts.StartScript(commandFactory.CalamariIsUpToDate(new List<ITargetPreconditionCheck>{this}));
                // The empty callback does nothing with output as it arrives. Only the final
                // result's service messages are inspected.
                var result = observer.ObserveUntilComplete(ticket, _ => { });
                if (!result.ServiceMessages.None(message => message.Name.Equals(FailedServiceMessage)))
                {
                    // Calamari is not up to date, we will try to do a calamari upgrade.
                    var attempts = 0;
                    ScriptResult upgradeResult;
                    // The loop runs at least once. With MaxUpgradeRetries at 3, attempts goes up
                    // to 4 while failures continue, and the last result is returned whether or not
                    // it succeeded.
                    do
                    {
                        attempts += 1;
                        upgradeResult = AttemptCalamariUpgrade();
                    }
                    while ((upgradeResult.WasUnsuccessful) && (attempts <= MaxUpgradeRetries));
                    return upgradeResult;
                }
                return result;
            }
        }

        private ScriptResult AttemptCalamariUpgrade()
        {
            // The package is a Zip here, where the SSH path opens a Tar stream. The stream stays
            // open until the observed script completes.
            using (var package = bundledPackageStore.OpenPackageStream("Calamari", CompressionType.Zip))
            {
                var command = commandFactory.ExtractCalamariPackage(package);
                var ticket = scripts.StartScript(command);
                return observer.ObserveUntilComplete(ticket);
            }
        }
    }
}
