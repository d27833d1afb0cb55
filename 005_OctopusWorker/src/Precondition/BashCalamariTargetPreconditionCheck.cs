/*
 * Checks an SSH target for the bundled Calamari version and pushes that version when it is
 * missing. The Bash fragment tests for a success file at the Calamari location and emits the
 * upgrade-required service message when the file is absent. ResolvePreconditionFailure runs a
 * trivial script with this check attached through the SSH facade. If the message comes back, it
 * uploads the Calamari tar package and retries failed attempts.
 * InitialiseISshFacadePreconditionCheck must set the facade before resolution runs.
 */
using System;
using System.Linq;
using EnsureThat;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;
using Octopus.Worker.Ssh;

namespace Octopus.Worker.Precondition
{
    internal class BashCalamariTargetPreconditionCheck: CalamariTargetPreconditionCheck, ISshFacadePreconditionCheck
    {
        private readonly IMachineWideMutex machineWideMutex;
        private readonly Core.Model.Environments.Machine machine;
        private readonly IBashCommandFactory commandFactory;
        private readonly ITaskContext taskContext;
        private readonly IBundledPackageStore bundledPackageStore;

        /// <summary>
        /// Set after construction. Both resolution methods throw if it is still null.
        /// </summary>
        public SshRemoteEndpointFacade SshRemoteEndpointFacade { get; set; }

        public BashCalamariTargetPreconditionCheck(IMachineWideMutex machineWideMutex,
                                                   Core.Model.Environments.Machine machine,
                                                   IBashCommandFactory commandFactory,
                                                   ITaskContext taskContext,
                                                   IBundledPackageStore bundledPackageStore)
        {
            EnsureArg.IsNotNull(machineWideMutex, nameof(machineWideMutex));
            EnsureArg.IsNotNull(machine, nameof(machine));
            EnsureArg.IsNotNull(commandFactory, nameof(commandFactory));
            EnsureArg.IsNotNull(taskContext, nameof(taskContext));
            EnsureArg.IsNotNull(bundledPackageStore, nameof(bundledPackageStore));
            this.machineWideMutex = machineWideMutex;
            this.machine = machine;
            this.commandFactory = commandFactory;
            this.taskContext = taskContext;
            this.bundledPackageStore = bundledPackageStore;
        }

        /// <summary>
        /// In this interpolated string, `{{{{CalamariLocation}}}}` yields `{{CalamariLocation}}`
        /// and `{{ ... }}` yields a Bash brace group. As a result, the echo and the flag run only
        /// when ls fails.
        /// </summary>
        public override string ScriptFragment => $"ls \"{{{{CalamariLocation}}}}/success\" &>/dev/null || {{ echo  \"##octopus[{FailedServiceMessage}]\"; PreconditionFailed=1; }}";

        public override string FailedMessage => $"This server does not have version {bundledPackageStore.GetVersion("Calamari")} of the Calamari package. It will be pushed automatically.";

        public override ScriptResult ResolvePreconditionFailure()
        {
            EnsureArg.IsNotNull(SshRemoteEndpointFacade, $"{nameof(BashCalamariTargetPreconditionCheck)}.{nameof(ResolvePreconditionFailure)}() {nameof(SshRemoteEndpointFacade)}");
            // The mutex is keyed on the machine Id, so only one upgrade per machine runs at a time
            // across processes. The check runs inside the lock, so a waiting process sees an
            // upgrade that another process has finished.
            using (machineWideMutex.Acquire($"Calamari.Upgrade.{machine.Id}", $"A Calamari upgrade for {machine.Name} is already in progress.", taskContext.CancellationToken))
            {
                // This check is passed as the only precondition, and the result is then searched
                // for its FailedServiceMessage.
                var command = commandFactory.RunScript("echo Calamari is up to date", Core.Resources.ScriptSyntax.Bash, new Core.Model.Variables.TargetManifest(new Core.Model.Variables.VariableCollection()),new System.Collections.Generic.List<ITargetPreconditionCheck>{this});
                var result = SshRemoteEndpointFacade.UploadExecuteDownload(command);
                // The negated None means any message whose Name equals calamari-upgrade-required
                // under case-sensitive string Equals.
                if (!result.ServiceMessages.None(message => message.Name.Equals(FailedServiceMessage)))
                {
                    // Calamari is not up to date, we will try to do a calamari upgrade.
                    var attempts = 0;
                    ScriptResult upgradeResult;
                    // attempts is tested after it is incremented. With MaxUpgradeRetries at 3,
                    // continued failures take attempts from 1 to 4, so there are four uploads in
                    // all. The last result is returned even if it failed.
                    do
                    {
                        attempts += 1;
                        upgradeResult = AttemptCalamariUpgrade();
                    }
                    while (upgradeResult.WasUnsuccessful && attempts <= MaxUpgradeRetries);
                    return upgradeResult;
                }
                // No upgrade is needed, so the check script's own result is returned.
                return result;
            }
        }

        private ScriptResult AttemptCalamariUpgrade()
        {
            EnsureArg.IsNotNull(SshRemoteEndpointFacade, $"{nameof(BashCalamariTargetPreconditionCheck)}.{nameof(AttemptCalamariUpgrade)}() {nameof(SshRemoteEndpointFacade)}");
            using (var package = bundledPackageStore.OpenPackageStream("Calamari", CompressionType.Tar))
            {
                StartScriptCommand command = commandFactory.ExtractCalamariPackage(package);
                return SshRemoteEndpointFacade.UploadExecuteDownload(command);
            }
        }

        /// <summary>
        /// Registers the facade with a precondition that needs it.
        /// </summary>
        public static void InitialiseISshFacadePreconditionCheck(SshRemoteEndpointFacade sshTentacleFacade, System.Collections.Generic.IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            // A null list is a no-op. Items that don't implement ISshFacadePreconditionCheck are
            // skipped, and every remaining item gets the same facade instance.
            preconditions?.Select(x => x as ISshFacadePreconditionCheck).Where(x => x != null).ToList().ForEach(check => check.SshRemoteEndpointFacade = sshTentacleFacade);
        }
    }
}
