/*
 * Runs deployment, Docker, Java, cleanup and health operations against one SSH machine by turning
 * each request into a StartScriptCommand through the bash command factory and sending it over SSH.
 * Every remote call opens its own ConnectionScope, builds an endpoint facade over it, initialises
 * the precondition checks against that facade and then executes, so no connection is held between
 * calls. Three precondition lists are prepared once in the constructor and share the same check
 * instances. The first holds the bundled Calamari package check alone, the second adds the Java
 * runtime and integration library checks, and the third has the two Java checks without the
 * package check. Each operation passes the same list both to the command factory and to execution,
 * so the command and its checks agree.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Core.Variables;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Precondition;
using CalvaDor.Orchestration.Targets.Scripting;
using CalvaDor.Orchestration.Targets.Ssh.Connectivity;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.Targets.Ssh
{
    public class SshTarget : ITarget, IDockerCapableTarget
    {
        readonly IBashCommandFactory commandFactory;
        readonly ILog log = Log.Octopus();
        readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
        readonly Func<IRemoteEndpointFacade, IPackageStagingMediator> packageStagingMediatorFactory;
        readonly SshClientFactory clientFactory;
        readonly SshRemoteEndpointFacade.Factory sshRemoteEndpointFacadeFactory;
        readonly Machine machine;
        readonly ITaskContext taskContext;
        readonly IBundledPackageStore bundledPackageStore;
        readonly IProcessWideMutex processWideMutex;
        readonly SshPaths sshPaths;
        readonly List<ITargetPreconditionCheck> standardPreconditions;
        readonly List<ITargetPreconditionCheck> javaCalamariPreconditions;
        readonly List<ITargetPreconditionCheck> javaScriptPreconditions;
        readonly BundledPackageDetails calamariPackageDetails;
        /// <summary>
        /// Empty list for commands that run with no precondition, namely the connectivity and
        /// health checks.
        /// </summary>
        readonly List<ITargetPreconditionCheck> noPreconditions = new List<ITargetPreconditionCheck>();

        public SshTarget(IBashCommandFactory commandFactory,
            MachinePolicyHealthCheck machinePolicyHealthCheck,
            Func<IRemoteEndpointFacade, IPackageStagingMediator> packageStagingMediatorFactory,
            SshClientFactory clientFactory, SshRemoteEndpointFacade.Factory sshRemoteEndpointFacadeFactory,
            Machine machine,
            ITaskContext taskContext,
            IBundledPackageStore bundledPackageStore,
            IProcessWideMutex processWideMutex,
            SshPaths sshPaths,
            string calamariDotNetCorePlatform)
        {
            this.commandFactory = commandFactory;
            this.machinePolicyHealthCheck = machinePolicyHealthCheck;
            this.packageStagingMediatorFactory = packageStagingMediatorFactory;
            this.clientFactory = clientFactory;
            this.sshRemoteEndpointFacadeFactory = sshRemoteEndpointFacadeFactory;
            this.machine = machine;
            this.taskContext = taskContext;
            this.bundledPackageStore = bundledPackageStore;
            this.processWideMutex = processWideMutex;
            this.sshPaths = sshPaths;
            // Calamari package details for the endpoint's .NET Core platform. The same details go
            // to the bundled package check and to the Java deploy and clean commands.
            calamariPackageDetails = BundledPackage.GetPlatformCalamari(calamariDotNetCorePlatform, BundledPackage.CalamariDotNetCore);

            // This one instance is shared by standardPreconditions and javaCalamariPreconditions,
            // just as the two Java checks are shared by both Java lists.
            var bashBundledPackageTargetPrecondition = new BashBundledPackageTargetPrecondition(processWideMutex, machine, commandFactory, taskContext, bundledPackageStore,
                calamariPackageDetails, sshPaths);
            var bashJavaRuntimeTargetPreconditionCheck = new BashJavaRuntimeTargetPreconditionCheck();
            var bashJavaIntegrationLibraryTargetPreconditionCheck = new BashJavaIntegrationLibraryTargetPreconditionCheck(processWideMutex, machine, commandFactory,
                taskContext, bundledPackageStore, sshPaths);

            standardPreconditions = new List<ITargetPreconditionCheck> { bashBundledPackageTargetPrecondition };
            javaCalamariPreconditions = new List<ITargetPreconditionCheck>
            {
                bashBundledPackageTargetPrecondition,
                bashJavaRuntimeTargetPreconditionCheck,
                bashJavaIntegrationLibraryTargetPreconditionCheck
            };
            // Unlike javaCalamariPreconditions, this list leaves out the bundled package check.
            javaScriptPreconditions = new List<ITargetPreconditionCheck>
            {
                bashJavaRuntimeTargetPreconditionCheck,
                bashJavaIntegrationLibraryTargetPreconditionCheck
            };
        }

        public StagedPackage StagePackage(PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader,
            DeltaCompressionOptions deltaCompressionOptions, PackageCacheOptions packageCacheOptions, bool downloadOnDeploymentTarget,
            PackageAcquisitionContext context)
        {
            // The connection lives only for this call, so the mediator must finish its download or
            // push before the scope is disposed.
            using (var client = new ConnectionScope(clientFactory))
            {
                var remoteEndpointFacade = sshRemoteEndpointFacadeFactory(client, sshPaths);
                BashBundledPackageTargetPrecondition.InitialiseISshFacadePreconditionCheck(remoteEndpointFacade, standardPreconditions);

                // The agent either downloads the package itself or the server downloads it and
                // pushes it. Only the push path receives the delta compression and cache options.
                if (downloadOnDeploymentTarget)
                {
                    var mediator = packageStagingMediatorFactory(remoteEndpointFacade);
                    return mediator.DownloadPackageOnAgent(packageIdentity, deploymentPackageDownloader, standardPreconditions);
                }

                var mediator2 = packageStagingMediatorFactory(remoteEndpointFacade);
                return mediator2.DownloadPackageAndPushToAgent(packageIdentity, deploymentPackageDownloader, deltaCompressionOptions, packageCacheOptions, standardPreconditions);
            }
        }

        public ScriptResult DeployJavaPackage(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            var command =
                commandFactory.DeployJavaPackage(stagedPackage, targetManifest, javaCalamariPreconditions, calamariPackageDetails);
            return ExecuteCommand(command, javaCalamariPreconditions);
        }

        public ScriptResult InvokeJavaIntegrationLibrary(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables,
            TargetManifest targetManifest)
        {
            var command = commandFactory.InvokeJavaIntegrationLibrary(javaClass, environmentVariables, targetManifest, javaScriptPreconditions);
            return ExecuteCommand(command, javaScriptPreconditions);
        }

        public ScriptResult DeployTomcatCertificate(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables,
            TargetManifest targetManifest)
        {
            // The CatalinaHome value from the manifest's variables feeds the Tomcat version check
            // added below.
            var catalinaHome = targetManifest.GetVariables().Get(SpecialVariables.Action.TomcatDeployCertificate.CatalinaHome);

            // Copies the shared javaScriptPreconditions before adding to it. Adding to the field
            // itself would make every later Java call carry, and pile up, Tomcat checks.
            List<ITargetPreconditionCheck> tomcatPreconditions = new List<ITargetPreconditionCheck>(javaScriptPreconditions);
            tomcatPreconditions.Add(new BashTomcatVersionPreconditionCheck(catalinaHome));

            var command = commandFactory.InvokeJavaIntegrationLibrary(javaClass, environmentVariables, targetManifest, tomcatPreconditions);
            return ExecuteCommand(command, tomcatPreconditions);
        }

        public ScriptResult DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            var command = commandFactory.DockerRun(stagedPackage, targetManifest, standardPreconditions);
            return ExecuteCommand(command, standardPreconditions);
        }

        public ScriptResult DockerNetwork(TargetManifest targetManifest)
        {
            var command = commandFactory.DockerNetwork(targetManifest, standardPreconditions);
            return ExecuteCommand(command, standardPreconditions);
        }

        public ScriptResult DockerStop(TargetManifest targetManifest)
        {
            var command = commandFactory.DockerStop(targetManifest, standardPreconditions);
            return ExecuteCommand(command, standardPreconditions);
        }

        public ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest)
        {
            var command = commandFactory.Clean(retentionPolicySet, unit, quantity, standardPreconditions, calamariPackageDetails);
            // Only Clean passes its result through EnsureSuccessful; the other operations hand the
            // result back as is.
            return ExecuteCommand(command, standardPreconditions).EnsureSuccessful();
        }

        public ScriptResult CheckConnectivity()
        {
            // A script that just exits with 0, with no isolation, no preconditions and the
            // health-check mutex timeout. Its result therefore reflects only whether a command can
            // be run over SSH at all.
            var command = new StartScriptCommandBuilder()
                .WithScriptBody("exit 0")
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithMutexTimeout(TargetsScriptMutexTimeouts.HealthCheck)
                .WithTaskId(taskContext.TaskId)
                .Build();

            return ExecuteCommand(command, noPreconditions);
        }

        public ScriptResult CheckHealth()
        {
            var machinePolicyScriptPolicy = machinePolicyHealthCheck.GetHealthCheckScriptPolicy(machine);
            StartScriptCommand command;

            // With OnlyConnectivity the command carries only a task id and no script body is set
            // here. Otherwise the policy's script body runs with the variables the machine
            // contributes.
            if (machinePolicyScriptPolicy.RunType == MachineScriptPolicyRunType.OnlyConnectivity)
            {
                log.Info("Machine policy is configured to only run connectivity test for ssh targets.");
                command = new StartScriptCommandBuilder()
                    .WithTaskId(taskContext.TaskId)
                    .Build();
            }
            else
            {
                var variables = new VariableCollection();
                machine.ContributeVariables(variables);

                command = commandFactory.HealthCheck(machinePolicyScriptPolicy.ScriptBody, variables);
            }

            var result = ExecuteCommand(command, noPreconditions);
            // After execution, sets TentacleVersion to this application's own NuGet version,
            // replacing any value the script produced under that name.
            result.OutputVariables["TentacleVersion"] = new OutputVariable("TentacleVersion", Core.Properties.OctopusApplication.NuGetVersion, false);
            return result;
        }

        public ScriptResult Upgrade(TargetManifest targetManifest)
        {
            // Returns an empty result without connecting.
            return ScriptResult.Nothing();
        }

        public ScriptResult UpdateCalamari()
        {
            // Builds a fresh check instance rather than reusing the one in standardPreconditions.
            // It is resolved directly instead of running a command.
            var bashBundledPackageTargetPrecondition = new BashBundledPackageTargetPrecondition(processWideMutex, machine, commandFactory, taskContext, bundledPackageStore,
                calamariPackageDetails, sshPaths);
            using (var client = new ConnectionScope(clientFactory))
            {
                var sshRemoteEndpointFacade = sshRemoteEndpointFacadeFactory(client, sshPaths);
                var preconditions = new List<ITargetPreconditionCheck> { bashBundledPackageTargetPrecondition };
                // Initialisation against the facade must come before ResolvePreconditionFailure,
                // which runs while the connection scope is still open.
                BashBundledPackageTargetPrecondition.InitialiseISshFacadePreconditionCheck(sshRemoteEndpointFacade, preconditions);
                log.Info("Resolving precondition from SshTarget");
                return bashBundledPackageTargetPrecondition.ResolvePreconditionFailure();
            }
        }

        public ScriptResult ImportCertificate(TargetManifest targetManifest)
        {
            // Certificate import is refused here with an exception rather than a failed
            // ScriptResult.
            throw new InvalidOperationException("Cannot import certificates on SSH endpoints");
        }

        public ScriptResult ExecuteCommand(StartScriptCommand command, IEnumerable<ITargetPreconditionCheck> preconditions)
        {
            // Each call opens and disposes its own connection. The given preconditions are
            // initialised against the new facade on every call before the command runs.
            using (var client = new ConnectionScope(clientFactory))
            {
                var remoteEndpointFacade = sshRemoteEndpointFacadeFactory(client, sshPaths);
                BashBundledPackageTargetPrecondition.InitialiseISshFacadePreconditionCheck(remoteEndpointFacade, preconditions);
                return remoteEndpointFacade.ExecuteCommand(command, preconditions);
            }
        }

        public ScriptResult TransferPackage(string filePath, bool useCalamari, TargetManifest targetManifest)
        {
            // useCalamari is forwarded to the command factory; the standard preconditions apply
            // either way.
            var command = commandFactory.TransferPackage(filePath, targetManifest, standardPreconditions, useCalamari);
            return ExecuteCommand(command, standardPreconditions);
        }
    }
}
