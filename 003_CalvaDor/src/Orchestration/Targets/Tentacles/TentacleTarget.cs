/*
 * Runs deployment operations on a remote agent through IRemoteEndpointFacade. Each operation gets
 * a command, mostly from the command factory, and executes it through the facade together with a
 * list of precondition checks. The constructor builds fixed check lists from shared instances, so
 * the one Calamari package check object sits in both the standard and the Java Calamari lists.
 * Package staging goes to IPackageStagingMediator and upgrades to a TentacleUpgradeMediator built
 * here, both given the standard list. Nearly every factory-built command receives the same list
 * that is then handed to ExecuteCommand; connectivity and health checks run with an empty list
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Core.Variables;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Preconditions;
using CalvaDor.Orchestration.Targets.Precondition;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Contracts;
using Octopus.Core.Extensions;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public class TentacleTarget : ITarget, IDockerCapableTarget
    {
        private readonly IRemoteEndpointFacade tentacle;
        private readonly MachinePolicyHealthCheck machinePolicyHealthCheck;
        private readonly IPackageStagingMediator packageStagingMediator;
        private readonly ITentacleUpgradeMediator upgradeMediator;
        private readonly ITentacleCommandFactory commandFactory;
        private readonly Octopus.Core.Model.Machines.Machine machine;
        private readonly ITaskContext taskContext;
        private readonly IProcessWideMutex processWideMutex;
        private readonly IBundledPackageStore bundledPackageStore;
        private readonly IScriptService scripts;
        private readonly IScriptObserver observer;
        /// <summary>
        /// Chosen once in the constructor from the platform string and reused by every
        /// Calamari-based command and by the Calamari precondition, so both refer to the same
        /// package.
        /// </summary>
        private readonly BundledPackageDetails calamariPackageDetails;
        private readonly List<ITargetPreconditionCheck> standardPreconditions;
        private readonly List<ITargetPreconditionCheck> javaCalamariPreconditions;
        private readonly List<ITargetPreconditionCheck> javaScriptPreconditions;
        /// <summary>
        /// Empty list for commands that must run even when no bundled packages are present on the
        /// agent.
        /// </summary>
        private readonly List<ITargetPreconditionCheck> noPreconditions = new List<ITargetPreconditionCheck>();
    
        public TentacleTarget(IRemoteEndpointFacade tentacle, MachinePolicyHealthCheck machinePolicyHealthCheck,
            ITentacleCommandFactory commandFactory, IPackageStagingMediator packageStagingMediator, Octopus.Core.Model.Machines.Machine machine,
            ITaskContext taskContext, IProcessWideMutex processWideMutex, IBundledPackageStore bundledPackageStore, IScriptService scripts, string calamariDotNetCorePlatform)
        {
            this.tentacle = tentacle;
            this.machinePolicyHealthCheck = machinePolicyHealthCheck;
            this.commandFactory = commandFactory;
            this.packageStagingMediator = packageStagingMediator;
            // The upgrade mediator shares this target's facade, package store, command factory and
            // task context rather than receiving its own.
            this.upgradeMediator = new TentacleUpgradeMediator(this.tentacle, bundledPackageStore, commandFactory,taskContext);
            this.machine = machine;
            this.taskContext = taskContext;
            this.processWideMutex = processWideMutex;
            this.bundledPackageStore = bundledPackageStore;
            this.scripts = scripts;
            // One observer is shared by every precondition check created in this target, including
            // the one built later in UpdateCalamari.
            observer = new ScriptObserver(this.scripts, this.taskContext);
            calamariPackageDetails =
                BundledPackage.GetPlatformCalamari(calamariDotNetCorePlatform, BundledPackage.CalamariDotNetCore);

            // Created once and placed in both standardPreconditions and javaCalamariPreconditions,
            // so both lists hold the same instance.
            var powershellCorePrecondition = new TentacleBundledPackageTargetPrecondition(bundledPackageStore, processWideMutex, taskContext, machine, commandFactory, observer, scripts, calamariPackageDetails);
            var powershellJavaRuntimeTargetPreconditionCheck = new PowershellJavaRuntimeTargetPreconditionCheck();
            var powershellJavaIntegrationLibraryTargetPreconditionCheck = new PowershellJavaIntegrationLibraryTargetPreconditionCheck(bundledPackageStore, processWideMutex, taskContext, machine, commandFactory, observer, scripts);

            this.standardPreconditions = new List<ITargetPreconditionCheck>
            {
                powershellCorePrecondition
            };

            // Java deployments run through Calamari, so they need the Calamari check followed by
            // the Java runtime and integration library checks.
            this.javaCalamariPreconditions = new List<ITargetPreconditionCheck>
            {
                powershellCorePrecondition,
                powershellJavaRuntimeTargetPreconditionCheck,
                powershellJavaIntegrationLibraryTargetPreconditionCheck
            };

            // Same Java checks as above but without the Calamari check, for commands that call the
            // integration library directly.
            this.javaScriptPreconditions = new List<ITargetPreconditionCheck>
            {
                powershellJavaRuntimeTargetPreconditionCheck,
                powershellJavaIntegrationLibraryTargetPreconditionCheck
            };
        }

        public StagedPackage StagePackage(PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader,
            DeltaCompressionOptions deltaCompressionOptions, PackageCacheOptions packageCacheOptions, bool downloadOnDeploymentTarget, PackageAcquisitionContext context)
        {
            // When the agent downloads the package itself, delta compression and cache options are
            // not passed on, because they only apply when the server pushes the file.
            if (downloadOnDeploymentTarget)
                return packageStagingMediator.DownloadPackageOnAgent(packageIdentity, deploymentPackageDownloader, standardPreconditions);

            return packageStagingMediator.DownloadPackageAndPushToAgent(packageIdentity, deploymentPackageDownloader,
                deltaCompressionOptions, packageCacheOptions, standardPreconditions);
        }
        
        public ScriptResult DeployJavaPackage(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            var command = commandFactory.DeployJavaPackage(stagedPackage, targetManifest, javaCalamariPreconditions, calamariPackageDetails);
            return tentacle.ExecuteCommand(command, javaCalamariPreconditions);
        }
        
        public ScriptResult InvokeJavaIntegrationLibrary(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables, TargetManifest targetManifest)
        {
            var command = commandFactory.InvokeJavaIntegrationLibrary(javaClass, environmentVariables,targetManifest, javaScriptPreconditions);
            return tentacle.ExecuteCommand(command, javaScriptPreconditions);
        }

        public ScriptResult DeployTomcatCertificate(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables, TargetManifest targetManifest)
        {
            // Builds a new list of the two Java checks plus a Tomcat version check keyed on the
            // CatalinaHome variable from the manifest, leaving the shared javaScriptPreconditions
            // list unmodified. Union keeps the Java checks first and appends the Tomcat check.
            var preconditions = javaScriptPreconditions.Union(new List<ITargetPreconditionCheck>
            {
                new PowershellTomcatVersionPreconditionCheck(targetManifest.GetVariables()
                    .Get(SpecialVariables.Action.TomcatDeployCertificate.CatalinaHome))
            })
            .ToList();

            // The same combined list goes to the command factory and to ExecuteCommand, so the
            // Tomcat check is part of both.
            var command = commandFactory.InvokeJavaIntegrationLibrary(javaClass, environmentVariables, targetManifest, preconditions);
            return tentacle.ExecuteCommand(command, preconditions);
        }
        
        public ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest)
        {
            var command = commandFactory.Clean(retentionPolicySet, unit, quantity, standardPreconditions, calamariPackageDetails);
            // Unlike most operations here, the result is passed through EnsureSuccessful instead
            // of being returned as is.
            return tentacle.ExecuteCommand(command, standardPreconditions).EnsureSuccessful();
        }

        public ScriptResult CheckConnectivity()
        {
            // A trivial script that exits with code 0, with no isolation and the health-check
            // mutex timeout. It only proves the agent accepts and runs a script, without needing
            // Calamari.
            var command = new StartScriptCommandBuilder()
                .WithScriptBody("exit 0")
                .WithIsolation(ScriptIsolationLevel.NoIsolation)
                .WithMutexTimeout(TargetsScriptMutexTimeouts.HealthCheck)
                .WithTaskId(taskContext.TaskId)
                .Build();

            return tentacle.ExecuteCommand(command, noPreconditions);
        }

        public ScriptResult CheckHealth()
        {
            // The machine fills a fresh variable collection, which is sent with the policy's
            // health-check script; no preconditions are attached.
            var variables = new VariableCollection();
            machine.ContributeVariables(variables);

            var script = machinePolicyHealthCheck.GetHealthCheckScriptPolicy(machine);

            var command = commandFactory.HealthCheck(script.ScriptBody, variables);
            return tentacle.ExecuteCommand(command, noPreconditions);
        }

        public ScriptResult Upgrade(TargetManifest targetManifest)
        {
            return upgradeMediator.PerformUpgrade(targetManifest, standardPreconditions);
        }

        public ScriptResult UpdateCalamari()
        {
            // Builds a separate Calamari check with the same arguments as the shared one and calls
            // ResolvePreconditionFailure on it directly, instead of running it through a command.
            var preConditionExecutor = new TentacleBundledPackageTargetPrecondition(bundledPackageStore, processWideMutex, taskContext, machine,
                commandFactory, observer, scripts, calamariPackageDetails);

            var result = preConditionExecutor.ResolvePreconditionFailure();

            return result.EnsureSuccessful();
        }

        public ScriptResult ImportCertificate(TargetManifest targetManifest)
        {
            var command = commandFactory.ImportCertificate(targetManifest, standardPreconditions, calamariPackageDetails);
            return tentacle.ExecuteCommand(command, standardPreconditions);
        }

        public ScriptResult DockerRun(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            var command = commandFactory.DockerRun(stagedPackage, targetManifest, standardPreconditions);
            return tentacle.ExecuteCommand(command, standardPreconditions);
        }

        public ScriptResult DockerNetwork(TargetManifest targetManifest)
        {
            var command = commandFactory.DockerNetwork(targetManifest, standardPreconditions);
            return tentacle.ExecuteCommand(command, standardPreconditions);
        }

        public ScriptResult DockerStop(TargetManifest targetManifest)
        {
            var command = commandFactory.DockerStop(targetManifest, standardPreconditions);
            return tentacle.ExecuteCommand(command, standardPreconditions);
        }
        
        public ScriptResult TransferPackage(string filePath, bool useCalamari, TargetManifest targetManifest)
        {
            // TransferPackage is reached through an IPackageDeploymentCommandFactory cast of the
            // injected factory, so the factory object must also implement that interface or the
            // cast throws.
            var command = ((IPackageDeploymentCommandFactory)commandFactory).TransferPackage(filePath, targetManifest, standardPreconditions, useCalamari);
            return tentacle.ExecuteCommand(command, standardPreconditions);
        }
    }
}
