/*
 * Checks whether a target has the expected version of a bundled package extracted, and pushes it
 * when not. ScriptFragment emits PowerShell that looks for Success.txt in the versioned package
 * folder and writes the failure service message when it is absent. ResolvePreconditionFailure
 * takes a per-machine mutex and reruns that check as a tentacle command. If the failure message
 * comes back, it extracts the zipped package from the store, retrying failed attempts. The package
 * store supplies the version used in paths and messages, as well as the package stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Tentacles;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;

namespace CalvaDor.Orchestration.Targets.Preconditions
{
    public class TentacleBundledPackageTargetPrecondition : ITargetPreconditionCheck
    {
        readonly IProcessWideMutex processWideMutex;
        readonly ITaskContext taskContext;
        readonly Machine machine;
        readonly ITentacleCommandFactory commandFactory;
        readonly IScriptObserver observer;
        readonly IScriptService scripts;
        readonly BundledPackageDetails packageDetails;

        /// <summary>
        /// Name that the script writes inside ##octopus[...] and that ResolvePreconditionFailure
        /// looks for; e.g. CalamariCloud with no platform gives "Calamari.Cloud-upgrade-required".
        /// </summary>
        public string FailedServiceMessage => packageDetails.FullPackageName + "-upgrade-required";
        protected IBundledPackageStore BundledPackageStore { get; }

        public TentacleBundledPackageTargetPrecondition(
            IBundledPackageStore bundledPackageStore,
            IProcessWideMutex processWideMutex,
            ITaskContext taskContext,
            Machine machine,
            ITentacleCommandFactory commandFactory,
            IScriptObserver observer,
            IScriptService scripts, 
            BundledPackageDetails packageDetails)
        {
            BundledPackageStore = bundledPackageStore;
            EnsureThat.EnsureArg.IsNotNull(processWideMutex, nameof(processWideMutex));
            EnsureThat.EnsureArg.IsNotNull(taskContext, nameof(taskContext));
            EnsureThat.EnsureArg.IsNotNull(machine, nameof(machine));
            EnsureThat.EnsureArg.IsNotNull(commandFactory, nameof(commandFactory));
            EnsureThat.EnsureArg.IsNotNull(observer, nameof(observer));
            EnsureThat.EnsureArg.IsNotNull(scripts, nameof(scripts));
            EnsureThat.EnsureArg.IsNotNull(bundledPackageStore, nameof(bundledPackageStore));
            EnsureThat.EnsureArg.IsNotNull(packageDetails, nameof(packageDetails));
            this.processWideMutex = processWideMutex;
            this.taskContext = taskContext;
            this.machine = machine;
            this.commandFactory = commandFactory;
            this.observer = observer;
            this.scripts = scripts;
            this.packageDetails = packageDetails;
        }
        
        public string FailedMessage
        {
            get
            {
                // Looked up in the store on each read, so the message follows the store's current
                // version.
                var CalamariVersion = BundledPackageStore.GetVersion(packageDetails);
                return "This server does not have version " + CalamariVersion + " of the " + packageDetails.FullPackageName + " package. It will be pushed automatically.";
            }
        }

        public string ResolutionFailedMessage => packageDetails.FullPackageName + " upgrade failed";
        public string ResolutionSuccededMessage => packageDetails.FullPackageName + " upgrade successful";

        public virtual string ScriptFragment
        {
            get
            {
                // Example: LocalCalamari, version 4.0.0 and a backslash separator give a test path
                // ending in Calamari\Local\4.0.0\Success.txt.
                var locationOfZip =
                    packageDetails.GetPackageFolderName(System.IO.Path.DirectorySeparatorChar);

                var CalamariVersion = BundledPackageStore.GetVersion(packageDetails);

                // A present Success.txt counts as a completed extraction; when it is absent, the
                // script writes the failure message and sets PreconditionFailed.
                return "if ((Test-Path \"${env:TentacleHome}\\Calamari\\" + locationOfZip + CalamariVersion + "\\Success.txt\") -eq $false)" + Environment.NewLine +
                       "{" + Environment.NewLine +
                       "	Write-Host \"##octopus[" + FailedServiceMessage + "]\"" + Environment.NewLine +
                       "	$PreconditionFailed=1" + Environment.NewLine +
                       "}";
            }
        }

        public ScriptResult ResolvePreconditionFailure()
        {
            // Named after the machine id, so only one holder per machine runs the
            // check-and-upgrade at a time; waiting for it honours the task's cancellation token.
            using (processWideMutex.Acquire("Calamari.Upgrade." + machine.Id, "A calamari upgrade for " + machine.Name + " is already in progress.", taskContext.CancellationToken))
            {
                // Checking again inside the lock means an upgrade that another holder has already
                // completed is seen and not repeated.
                var calamariIsUpToDate = commandFactory.CalamariIsUpToDate(new List<ITargetPreconditionCheck> { this }, packageDetails);
                var ticket = scripts.StartScript(calamariIsUpToDate);
                var result = observer.ObserveUntilComplete(ticket, _ => { });

                // Contains tests each returned message name as a substring of
                // FailedServiceMessage. When none matches, the check script's own result is
                // returned and no upgrade runs.
                if (result.ServiceMessages.None(message => FailedServiceMessage.Contains(message.Name)))
                {
                    return result;
                }
            
                // The loop runs at least once and repeats while the result is unsuccessful.
                // attempts is tested after being incremented, so up to four attempts run: after a
                // fourth failure, 4 <= 3 is false and that failed result is returned.
                var attempts = 0;
                ScriptResult ret;
                do
                {
                    attempts++;
                    ret = AttemptCalamariUpgrade();
                } while (ret.WasUnsuccessful && attempts <= 3);

                return ret;
            }
        }

        /// <summary>
        /// The package stream stays open until ObserveUntilComplete returns and is disposed
        /// afterwards; the method is virtual so a subclass can change how the package is delivered.
        /// </summary>
        protected virtual ScriptResult AttemptCalamariUpgrade()
        {
            using (var payload = BundledPackageStore.OpenPackageStream(packageDetails, CompressionType.Zip))
            {
                var installCalamariCommand = commandFactory.ExtractCalamariPackage(payload, packageDetails);
                var installCalamariTicket = scripts.StartScript(installCalamariCommand);

                return observer.ObserveUntilComplete(installCalamariTicket);
            }
        }
    }
}
