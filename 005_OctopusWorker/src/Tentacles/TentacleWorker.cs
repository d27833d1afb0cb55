/*
 * Carries out worker operations on a Tentacle target by building commands through the command
 * factory and sending them through the remote endpoint facade. Most operations pass
 * standardPreconditions, a single Calamari precondition check built in the constructor, both into
 * the command and to ExecuteCommand. The connectivity, health and raw-script commands pass an
 * empty list instead. Package staging and upgrades are handed to the staging and upgrade
 * mediators. Only Clean and UpdateCalamari call EnsureSuccessful; the other operations return
 * their script result as it is.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Precondition;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public class TentacleWorker : IWorker, IDockerWorker
    {
        private readonly IRemoteEndpointFacade tentacle;
        private readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
        private readonly IPackageStagingMediator packageStagingMediator;
        private readonly ITentacleUpgradeMediator upgradeMediator;
        private readonly ITentacleCommandFactory commandFactory;
        private readonly Machine machine;
        private readonly ITaskContext taskContext;
        private readonly IMachineWideMutex machineWideMutex;
        private readonly IBundledPackageStore bundledPackageStore;
        private readonly IScriptService scripts;
        private readonly IScriptObserver observer;
        /// <summary>
        /// Built once per worker and shared by every call that uses it, so all of them run the same
        /// Calamari check instance.
        /// </summary>
        private readonly List<ITargetPreconditionCheck> standardPreconditions;
        private readonly List<ITargetPreconditionCheck> noPreconditions = new List<ITargetPreconditionCheck>();

        public TentacleWorker(
            IRemoteEndpointFacade tentacle,
            MachinePolicyHealthCheck machinePolicyHealthCheck,
            ITentacleCommandFactory commandFactory,
            IPackageStagingMediator packageStagingMediator,
            ITentacleUpgradeMediator upgradeMediator,
            Machine machine,
            ITaskContext taskContext,
            IMachineWideMutex machineWideMutex,
            IBundledPackageStore bundledPackageStore,
            IScriptService scripts,
            IScriptObserver observer)
        {
            this.tentacle = tentacle;
            this.machinePolicyHealthCheck = machinePolicyHealthCheck;
            this.commandFactory = commandFactory;
            this.packageStagingMediator = packageStagingMediator;
            this.upgradeMediator = upgradeMediator;
            this.machine = machine;
            this.taskContext = taskContext;
            this.machineWideMutex = machineWideMutex;
            this.bundledPackageStore = bundledPackageStore;
            this.scripts = scripts;
            this.observer = observer;
            // The check is given the same dependencies that UpdateCalamari uses to build its own
            // separate instance.
            standardPreconditions = new List<ITargetPreconditionCheck>
            {
                new TentacleCalamariTargetPreconditionCheck(bundledPackageStore, machineWideMutex, taskContext, machine, commandFactory, observer, scripts)
            };
        }

        public StagedPackage StagePackage(PackageIdentifier packageIdentifier, IDeploymentPackageDownloader deploymentPackageDownloader, bool deltaCompressionEnabled, bool downloadOnDeploymentTarget, bool isRawScriping, PackageAcquisitionContext context)
        {
            // When the target downloads the package itself, deltaCompressionEnabled and
            // isRawScriping are not passed on; they matter only on the push path.
            if (downloadOnDeploymentTarget)
                return packageStagingMediator.DownloadPackageOnAgent(packageIdentifier, deploymentPackageDownloader, standardPreconditions);

            return packageStagingMediator.DownloadPackageAndPushToAgent(packageIdentifier, deploymentPackageDownloader, deltaCompressionEnabled, isRawScriping, standardPreconditions);
        }

        public ScriptResult RunScript(string scriptBody, ScriptSyntax syntax, TargetManifest targetManifest, bool isViaConsole)
        {
            return tentacle.ExecuteCommand(commandFactory.RunScript(scriptBody, syntax, targetManifest, standardPreconditions), standardPreconditions);
        }

        public ScriptResult RunScriptFromPackage(StagedPackage stagedPackage, string scriptFileName, string scriptParameters, TargetManifest targetManifest)
        {
            return tentacle.ExecuteCommand(commandFactory.RunScriptFromPackage(stagedPackage, scriptFileName, scriptParameters, targetManifest, standardPreconditions), standardPreconditions);
        }

        public ScriptResult DeployPackage(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            return tentacle.ExecuteCommand(commandFactory.DeployPackage(stagedPackage, targetManifest, standardPreconditions), standardPreconditions);
        }

        public ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest)
        {
            // EnsureSuccessful makes a failed retention clean throw instead of returning a failed
            // result to the caller.
            return tentacle.ExecuteCommand(commandFactory.Clean(retentionPolicySet, unit, quantity, standardPreconditions), standardPreconditions)
                .EnsureSuccessful();
        }

        public ScriptResult CheckConnectivity()
        {
            // We don't want to do anything, just want to check connectivity
            // But executing nothing can mean more scripts are needed to be downloaded
            var command = new StartScriptCommandBuilder()
                .WithScriptBody(@"exit 0") // This should have the least impact on everything else (since it produces no output)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithMutexTimeout(WorkerScriptMutexTimeouts.HealthCheck)
                .WithTaskId(taskContext.TaskId)
                .Build();
            // Sent without preconditions, so a connectivity check does not trigger the Calamari
            // check.
            return tentacle.ExecuteCommand(command, noPreconditions);
        }

        public ScriptResult CheckHealth()
        {
            // The variables come from the machine and the script body from its machine policy; the
            // command runs without preconditions.
            var variables = new VariableCollection();
            machine.ContributeVariables(variables);

            var machinePolicy = machinePolicyHealthCheck.GetHealthCheckScriptPolicy(machine);

            return tentacle.ExecuteCommand(commandFactory.HealthCheck(machinePolicy.ScriptBody, variables), noPreconditions);
        }

        public ScriptResult Upgrade(TargetManifest targetManifest)
        {
            // The standard preconditions reach the mediator's version checks, so they also apply
            // while polling the restarting agent.
            return upgradeMediator.PerformUpgrade(targetManifest, standardPreconditions);
        }

        public ScriptResult UpdateCalamari()
        {
            // Creates a new check and calls ResolvePreconditionFailure directly instead of waiting
            // for a command to trip it; a failed result throws through EnsureSuccessful.
            var calamariPrecondition = new TentacleCalamariTargetPreconditionCheck(bundledPackageStore, machineWideMutex, taskContext, machine, commandFactory, observer, scripts);
            return calamariPrecondition.ResolvePreconditionFailure().EnsureSuccessful();
        }

        public ScriptResult ExecutePrecondition(ITargetPreconditionCheck targetPreconditionCheck)
        {
            // Returns the check's result without EnsureSuccessful, so the caller must inspect the
            // exit code.
            return targetPreconditionCheck.ResolvePreconditionFailure();
        }

        public ScriptResult ImportCertificate(TargetManifest targetManifest)
        {
            return tentacle.ExecuteCommand(commandFactory.ImportCertificate(targetManifest, standardPreconditions), standardPreconditions);
        }

        public ScriptResult DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            return tentacle.ExecuteCommand(commandFactory.DockerRun(stagedPackage, targetManifest, standardPreconditions), standardPreconditions);
        }

        public ScriptResult DockerNetwork(TargetManifest targetManifest)
        {
            return tentacle.ExecuteCommand(commandFactory.DockerNetwork(targetManifest, standardPreconditions), standardPreconditions);
        }

        public ScriptResult DockerStop(TargetManifest targetManifest)
        {
            return tentacle.ExecuteCommand(commandFactory.DockerStop(targetManifest, standardPreconditions), standardPreconditions);
        }

        public ScriptResult RunScriptRaw(string scriptBody)
        {
            // Unlike CheckConnectivity, no mutex timeout is set, and the script runs without
            // preconditions.
            var command = new StartScriptCommandBuilder()
                .WithScriptBody(scriptBody)
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithTaskId(taskContext.TaskId)
                .Build();

            return tentacle.ExecuteCommand(command, noPreconditions);
        }

        public ScriptResult TransferPackage(string filePath, bool useCalamari,  TargetManifest targetManifest)
        {
            // The factory takes useCalamari as its last argument, after the precondition list.
            return tentacle.ExecuteCommand(commandFactory.TransferPackage(filePath, targetManifest, standardPreconditions, useCalamari), standardPreconditions);
        }
    }    

}
