/*
 * Checks whether a bundled package is installed on an SSH target and pushes it when it is not.
 * ScriptFragment emits a bash test for a success marker file under the package's install path.
 * When the marker is missing, the script prints a service message named by FailedServiceMessage
 * and sets PreconditionFailed. ResolvePreconditionFailure takes a per-machine mutex and re-runs a
 * trivial script with this check attached to see whether the failure message still appears. Only
 * if it does is the package uploaded, with the extraction retried. SshRemoteEndpointFacade must be
 * assigned first, for example through InitialiseISshFacadePreconditionCheck.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EnsureThat;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh;
using Octopus.Core.Model.Machines;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Extensibility.Actions;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Util;
using Octopus.Core.Model.Variables;

namespace CalvaDor.Orchestration.Targets.Precondition
{
    class BashBundledPackageTargetPrecondition : ISshFacadePreconditionCheck
    {
        readonly IProcessWideMutex processWideMutex;
        readonly Machine machine;
        readonly IBashCommandFactory commandFactory;
        readonly ITaskContext taskContext;
        readonly IBundledPackageStore bundledPackageStore;
        readonly BundledPackageDetails packageDetails;

        /// <summary>
        /// Exposed to subclasses so they can build paths to the same install location, as the Java
        /// library check does.
        /// </summary>
        protected SshPaths SshPaths { get; }

        /// <summary>
        /// This is the full package name plus '-upgrade-required'. ScriptFragment writes this
        /// string and ResolvePreconditionFailure searches for it, so the two must stay in step.
        /// </summary>
        public string FailedServiceMessage => packageDetails.FullPackageName + "-upgrade-required";

        public BashBundledPackageTargetPrecondition(IProcessWideMutex processWideMutex,
            Machine machine,
            IBashCommandFactory commandFactory,
            ITaskContext taskContext,
            IBundledPackageStore bundledPackageStore,
            BundledPackageDetails packageDetails,
            SshPaths sshPaths)
        {
            EnsureArg.IsNotNull(processWideMutex, nameof(processWideMutex));
            EnsureArg.IsNotNull(machine, nameof(machine));
            EnsureArg.IsNotNull(commandFactory, nameof(commandFactory));
            EnsureArg.IsNotNull(taskContext, nameof(taskContext));
            EnsureArg.IsNotNull(bundledPackageStore, nameof(bundledPackageStore));
            EnsureArg.IsNotNull(packageDetails);
            EnsureArg.IsNotNull(sshPaths);

            this.processWideMutex = processWideMutex;
            this.machine = machine;
            this.commandFactory = commandFactory;
            this.taskContext = taskContext;
            this.bundledPackageStore = bundledPackageStore;
            this.packageDetails = packageDetails;
            SshPaths = sshPaths;
        }

        /// <summary>
        /// The constructor leaves this null, and ResolvePreconditionFailure and
        /// AttemptCalamariUpgrade reject a null value, so it has to be set from outside first.
        /// </summary>
        public ISshRemoteEndpointFacade SshRemoteEndpointFacade { get; set; }
        
        public virtual string ScriptFragment
        {
            get
            {
                var calamariInstallPath = SshPaths.CalamariInstallPath(packageDetails);
                
                // If listing '<install path>/success' fails, the snippet echoes
                // '##octopus[<FailedServiceMessage>]' and sets PreconditionFailed=1. The ls output
                // is discarded, so only the service message reaches the log.
                var verifyScript = "ls \"" + calamariInstallPath + "/success\" &>/dev/null || { echo  \"##octopus[" +
                                   FailedServiceMessage + "]\"; PreconditionFailed=1; }";
                return verifyScript;
            }
        }

        public string FailedMessage
        {
            get
            {
                // The version is read from the store on every access, not cached.
                var packageVersion = bundledPackageStore.GetVersion(packageDetails);
                return "This server does not have version " + packageVersion + " of the " + packageDetails.PackageName + " package. It will be pushed automatically.";
            }
        }

        public string ResolutionFailedMessage => packageDetails.FullPackageName + " upgrade failed";

        public string ResolutionSuccededMessage => packageDetails.FullPackageName + " upgrade successful";

        // This method is a bit special in that we need the SshTentacleFacade to be initialised BEFORE we run ResolvePreconditionFailure. Normally
        // we let the SshTentacleFacade initialise the Preconditions, but if we call push the script then it will try to resolve the precondition
        // which at that time is us execution push the script, causing a loop
        public ScriptResult ResolvePreconditionFailure()
        {
            EnsureArg.IsNotNull(SshRemoteEndpointFacade, "BashCalamariTargetPreconditionCheck.ResolvePreconditionFailure() SshRemoteEndpointFacade");

            // The lock name includes the machine id, so concurrent upgrades of the same machine
            // queue behind one another. The task's cancellation token lets a waiting task stop.
            using (processWideMutex.Acquire("Calamari.Upgrade." + machine.Id, "A Calamari upgrade for " + machine.Name + " is already in progress.", taskContext.CancellationToken))
            {
                // First check if the upgrade actually requires being run
                // For example, if we start two parallel tasks, both tasks precondition checks will potentially fail, but the calamari upgrade script will only push once. 
                // So the second will potentially fail again if we don't check than we pushed the script
                var confirmEmptyScript = commandFactory.RunScript("echo " + packageDetails.PackageName + " is up to date", 
                    ScriptSyntax.Bash, 
                    new TargetManifest(new VariableCollection{
                            {KnownVariables.Action.Script.ScriptBody, "echo " + packageDetails.PackageName + " is up to date"},
                            {KnownVariables.Action.Script.Syntax, ScriptSyntax.Bash.ToString()}
                        }), 
                    new List<ITargetPreconditionCheck> { this },
                    packageDetails,
                    ScriptIsolationLevel.FullIsolation);
                
                var confirmFailedMessageResult = SshRemoteEndpointFacade.UploadExecuteDownload(confirmEmptyScript);
                
                // A returned service message counts as the failure when its name occurs within
                // FailedServiceMessage. If there is none, the package is treated as present and
                // the echo script's result is returned unchanged.
                var packageIsUpgradedAlready = confirmFailedMessageResult.ServiceMessages.None(message => FailedServiceMessage.Contains(message.Name));
                if (packageIsUpgradedAlready)
                {
                    return confirmFailedMessageResult; // nothing to worry about
                }

                // Flakey Bash SSH connections can cause an upgrade to fail
                int attempts = 0;
                ScriptResult result;
                do
                {
                    attempts++;
                    result = AttemptCalamariUpgrade();
                } while (result.WasUnsuccessful && attempts <= 3);

                return result;
            }
        }

        /// <summary>
        /// Opens the package as a tar stream, has the command factory wrap it in an extract
        /// command, and runs that on the target. The stream stays open until the upload call
        /// returns.
        /// </summary>
        ScriptResult AttemptCalamariUpgrade()
        {
            EnsureArg.IsNotNull(SshRemoteEndpointFacade);
            using (var stream = bundledPackageStore.OpenPackageStream(packageDetails, CompressionType.Tar))
            {
                var command = commandFactory.ExtractCalamariPackage(stream, packageDetails);

                return SshRemoteEndpointFacade.UploadExecuteDownload(command);
            }
        }

        /// <summary>
        /// Gives the shared facade to every precondition that implements
        /// ISshFacadePreconditionCheck. Others are skipped, and a null sequence does nothing.
        /// </summary>
        public static void InitialiseISshFacadePreconditionCheck(ISshRemoteEndpointFacade sshTentacleFacade, System.Collections.Generic.IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            preconditions?.Select(x => x as ISshFacadePreconditionCheck)
                         .Where(x => x != null)
                         .ToList()
                         .ForEach(check => check.SshRemoteEndpointFacade = sshTentacleFacade);
        }
    }
}
