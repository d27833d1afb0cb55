/*
 * Carries out worker operations against an SSH target. These include staging packages, running
 * scripts, deploying packages, Docker commands, cleanup, connectivity and health checks, and
 * updating the bundled tooling on the target. Most operations build a StartScriptCommand, usually
 * through the bash command factory, and hand it to ExecuteCommand. ExecuteCommand creates a fresh
 * tentacle from the factory, binds the given preconditions to it, runs the command and disposes
 * the tentacle. Commands that need the target prepared pass the standard precondition list, while
 * raw scripts, connectivity checks and health checks pass an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halibut.ServiceModel;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Shared.Versioning;
using Octopus.Worker.Common;
using Octopus.Worker.Precondition;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Ssh
{
    public class SshWorker : IWorker, IDockerWorker
    {
        readonly IBashCommandFactory commandFactory;
        readonly ILog log = Log.Octopus();
        /// <summary>
        /// Shared empty list for commands that must run without preparing the target first.
        /// </summary>
        private readonly List<ITargetPreconditionCheck> noPreconditions = new List<ITargetPreconditionCheck>();
        readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
        readonly Func<IRemoteEndpointFacade, IPackageStagingMediator> packageStagingMediatorFactory;
        readonly SshTentacleFactory sshTentacleFactory;
        readonly AppVersion appVersion;
        readonly Machine machine;
        readonly ITaskContext taskContext;
        readonly IBundledPackageStore bundledPackageStore;
        readonly IMachineWideMutex machineWideMutex;
        readonly List<ITargetPreconditionCheck> standardPreconditions;

        public SshWorker(
            IBashCommandFactory commandFactory,
            MachinePolicyHealthCheck machinePolicyHealthCheck,
            Func<IRemoteEndpointFacade, IPackageStagingMediator> packageStagingMediatorFactory,
            SshTentacleFactory sshTentacleFactory,
            AppVersion appVersion,
            Machine machine,
            ITaskContext taskContext,
            IBundledPackageStore bundledPackageStore,
            IMachineWideMutex machineWideMutex)
        {
            this.sshTentacleFactory = sshTentacleFactory;
            this.appVersion = appVersion;
            this.machine = machine;
            this.taskContext = taskContext;
            this.bundledPackageStore = bundledPackageStore;
            this.machineWideMutex = machineWideMutex;
            this.commandFactory = commandFactory;
            this.machinePolicyHealthCheck = machinePolicyHealthCheck;
            this.packageStagingMediatorFactory = packageStagingMediatorFactory;
            // Built once, holding a single check. The same list instance is given both to the
            // command factory and to execution, so both refer to the same check object.
            standardPreconditions = new List<ITargetPreconditionCheck>() {new BashCalamariTargetPreconditionCheck(machineWideMutex, machine, commandFactory, taskContext, bundledPackageStore)};
        }

        public StagedPackage StagePackage(PackageIdentifier packageIdentifier, IDeploymentPackageDownloader deploymentPackageDownloader, bool deltaCompressionEnabled, bool downloadOnDeploymentTarget, bool isRawScriping, PackageAcquisitionContext context)
        {
            using (var sshTentacle = sshTentacleFactory.Create())
            {
                // Binds the preconditions to this tentacle before staging, the same step
                // ExecuteCommand performs.
                BashCalamariTargetPreconditionCheck.InitialiseISshFacadePreconditionCheck(sshTentacle, standardPreconditions);
                // Either the target downloads the package itself, or the package is fetched here
                // and pushed to the target. Delta compression and raw-script mode are passed only
                // to the push path.
                return downloadOnDeploymentTarget
                    ? packageStagingMediatorFactory(sshTentacle).DownloadPackageOnAgent(packageIdentifier, deploymentPackageDownloader, standardPreconditions)
                    : packageStagingMediatorFactory(sshTentacle).DownloadPackageAndPushToAgent(packageIdentifier, deploymentPackageDownloader, deltaCompressionEnabled, isRawScriping, standardPreconditions);
            }
        }

        public ScriptResult RunScript(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest, bool isViaConsole)
        {
            return ExecuteCommand(commandFactory.RunScript(scriptBody, syntax, targetManifest, this.standardPreconditions), standardPreconditions);
        }

        public ScriptResult RunScriptRaw(string scriptBody)
        {
            // Raw scripts bypass the command factory and preconditions. Only the task id and the
            // script body are set.
            var command = new StartScriptCommandBuilder()
                .WithTaskId(taskContext.TaskId)
                .WithScriptBody(scriptBody)
                .Build();
            return ExecuteCommand(command, this.noPreconditions);
        }

        public ScriptResult RunScriptFromPackage(StagedPackage stagedPackage, string scriptFileName, string scriptParameters, TargetManifest targetManifest)
        {
            return ExecuteCommand(commandFactory.RunScriptFromPackage(stagedPackage, scriptFileName, scriptParameters, targetManifest, this.standardPreconditions), standardPreconditions);
        }

        public ScriptResult DeployPackage(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            return ExecuteCommand(commandFactory.DeployPackage(stagedPackage, targetManifest, this.standardPreconditions), standardPreconditions);
        }

        public ScriptResult DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            return ExecuteCommand(commandFactory.DockerRun(stagedPackage, targetManifest, this.standardPreconditions), standardPreconditions);
        }

        public ScriptResult DockerNetwork(TargetManifest targetManifest)
        {
            return ExecuteCommand(commandFactory.DockerNetwork(targetManifest, this.standardPreconditions), standardPreconditions);
        }

        public ScriptResult DockerStop(TargetManifest targetManifest)
        {
            return ExecuteCommand(commandFactory.DockerStop(targetManifest, this.standardPreconditions), standardPreconditions);
        }

        public ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest)
        {
            // Only Clean passes its result through EnsureSuccessful before returning. The other
            // operations return the result as is.
            return ExecuteCommand(commandFactory.Clean(retentionPolicySet, unit, quantity, this.standardPreconditions), standardPreconditions).EnsureSuccessful();
        }

        public ScriptResult CheckConnectivity()
        {
            // Runs "exit 0" with no isolation and the health-check mutex timeout, so a success
            // only shows that a script could be started on the target.
            var command = new StartScriptCommandBuilder()
                .WithScriptBody("exit 0")
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithMutexTimeout(WorkerScriptMutexTimeouts.HealthCheck)
                .WithTaskId(taskContext.TaskId)
                .Build();

            return ExecuteCommand(command, noPreconditions);
        }

        public ScriptResult CheckHealth()
        {
            var machineScriptPolicy = machinePolicyHealthCheck.GetHealthCheckScriptPolicy(machine);

            StartScriptCommand command;
            // With the test-connection policy, the command carries only a task id and no script
            // body. Otherwise the policy's script is built together with the machine's variables.
            if (machineScriptPolicy.RunType == MachineScriptPolicyRunType.TestConnection)
            {
                log.Info("Machine policy is configured to only run connectivity test for ssh targets.");
                command = new StartScriptCommandBuilder()
                    .WithTaskId(taskContext.TaskId)
                    .Build();
            }
            else
            {
                var allVars = new VariableCollection();
                machine.ContributeVariables(allVars);

                command = commandFactory.HealthCheck(machineScriptPolicy.ScriptBody, allVars);
            }
            
            var result = ExecuteCommand(command, noPreconditions);
            // Stores the running app version under TentacleVersion in the output variables,
            // replacing any value of that name that the script produced.
            result.OutputVariables["TentacleVersion"] = appVersion.ToString();
            return result;
        }

        public ScriptResult Upgrade(TargetManifest targetManifest)
        {
            // Returns ScriptResult.Nothing() without contacting the target.
            return ScriptResult.Nothing();
        }

        public ScriptResult UpdateCalamari()
        {
            // Creates a new check instance rather than reusing the one in standardPreconditions,
            // and resolves it directly through ExecutePrecondition.
            var bashCalamariPrecondition = new BashCalamariTargetPreconditionCheck(machineWideMutex, machine, commandFactory, taskContext, bundledPackageStore);
            return ExecutePrecondition(bashCalamariPrecondition);
        }

        public ScriptResult ImportCertificate(TargetManifest targetManifest)
        {
            throw new InvalidOperationException("Cannot import certificates on SSH endpoints");
        }

        public ScriptResult ExecuteCommand(StartScriptCommand command, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            // A tentacle is created for each call and disposed when the command returns or throws.
            using (var sshTentacle = sshTentacleFactory.Create())
            {
                BashCalamariTargetPreconditionCheck.InitialiseISshFacadePreconditionCheck(sshTentacle, preconditions);
                return sshTentacle.ExecuteCommand(command, preconditions);
            }
        }

        public ScriptResult TransferPackage(string filePath, bool useCalamari, TargetManifest targetManifest)
        {
            return ExecuteCommand(commandFactory.TransferPackage(filePath, targetManifest, this.standardPreconditions, useCalamari), standardPreconditions);
        }

        /// <summary>
        /// Unlike ExecuteCommand, this runs no command. It binds the single check to a fresh
        /// tentacle and calls its failure resolution directly, while that tentacle is still alive.
        /// </summary>
        public ScriptResult ExecutePrecondition(ITargetPreconditionCheck targetPreconditionCheck)
        {
            using (var sshTentacle = sshTentacleFactory.Create())
            {
                BashCalamariTargetPreconditionCheck.InitialiseISshFacadePreconditionCheck(sshTentacle, new List<ITargetPreconditionCheck>() { targetPreconditionCheck });
                log.Info("Resolving precondition from SshWorker");
                return targetPreconditionCheck.ResolvePreconditionFailure();
            }
        }
    }
}
