/*
 * Provides a deployment target that supports only health checks. CheckHealth gathers the machine's
 * scoped variables, optionally adds a stored Calamari executable override, picks a health-check
 * action handler from the registered target type providers and runs it ad hoc. CheckConnectivity
 * goes through the same path. Clean, Upgrade and UpdateCalamari return an empty result, and every
 * package, Java, transfer and certificate operation throws InvalidOperationException. All
 * dependencies arrive through the constructor, which the factory strategy calls once for each
 * target it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Configuration;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Variables;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Variables;
using Octopus.CoreUtilities;
using Octopus.Extensibility.Actions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Extensibility.Actions.Extensions.Orchestration;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.Targets
{
    public class HealthChecksViaCalamariTarget : ITarget
    {
        readonly ITaskContext taskContext;
        readonly DeploymentTarget machine;
        readonly IEnumerable<IDeploymentTargetTypesProvider> deploymentTargetTypeProviders;
        readonly AdHocActionHandlerExecution adHocActionHandlerExecution;
        readonly IMachineVariableCollector machineVariableCollector;
        readonly IKeyValueStore keyValueStore;

        /// <summary>
        /// Logger used to open a block whose context carries the variables' sensitive values while
        /// the handler runs.
        /// </summary>
        readonly ILogWithContext log = Log.Octopus();

        public HealthChecksViaCalamariTarget(ITaskContext taskContext,
            DeploymentTarget machine,
                             IEnumerable<IDeploymentTargetTypesProvider> deploymentTargetTypeProviders,
                             AdHocActionHandlerExecution adHocActionHandlerExecution,
                             IMachineVariableCollector machineVariableCollector,
                             IKeyValueStore keyValueStore)
        {
            this.taskContext = taskContext;
            this.machine = machine;
            this.deploymentTargetTypeProviders = deploymentTargetTypeProviders;
            this.adHocActionHandlerExecution = adHocActionHandlerExecution;
            this.machineVariableCollector = machineVariableCollector;
            this.keyValueStore = keyValueStore;
        }

        public virtual StagedPackage StagePackage(PackageIdentity packageIdentity, IDeploymentPackageDownloader deploymentPackageDownloader, DeltaCompressionOptions deltaCompressionOptions, PackageCacheOptions packageCacheOptions, bool downloadOnDeploymentTarget, PackageAcquisitionContext context)
        {
            throw new InvalidOperationException("Cannot stage packages to HealthChecksViaCalamari endpoints");
        }

        public virtual ScriptResult DeployJavaPackage(StagedPackage stagedPackage, TargetManifest targetManifest)
        {
            throw new InvalidOperationException("Cannot deploy java packages to HealthChecksViaCalamari endpoints");
        }

        public virtual ScriptResult InvokeJavaIntegrationLibrary(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables, TargetManifest targetManifest)
        {
            throw new InvalidOperationException("Cannot invoke Java integration libraries on HealthChecksViaCalamari endpoints");
        }

        public virtual ScriptResult DeployTomcatCertificate(string javaClass, IEnumerable<KeyValuePair<string, string>> environmentVariables, TargetManifest targetManifest)
        {
            throw new InvalidOperationException("Cannot deploy Tomcat certificates to HealthChecksViaCalamari endpoints");
        }

        /// <summary>
        /// Returns an empty result rather than throwing, so retention cleanup against this target
        /// completes without doing anything.
        /// </summary>
        public virtual ScriptResult Clean(string retentionPolicySet, RetentionUnit unit, int quantity, TargetManifest targetManifest)
        {
            return ScriptResult.Nothing();
        }

        /// <summary>
        /// Connectivity and health are the same check here, and any exception from CheckHealth
        /// reaches the caller unchanged.
        /// </summary>
        public virtual ScriptResult CheckConnectivity()
        {
            return CheckHealth();
        }

        public virtual ScriptResult CheckHealth()
        {
            // Variables are collected for this one machine and scoped by its first environment id;
            // First throws InvalidOperationException when the machine has no environment ids.
            var variables = new VariableCollection(machineVariableCollector.CollectMachineScopedVariables(new [] { machine }, machine.EnvironmentIds.First()));

            var calamariExecutable = keyValueStore.Get("Octopus.Calamari.Executable");
            // Only a non-blank stored value overrides the executable; a null, empty or whitespace
            // value leaves the collected variables as they are.
            if (!string.IsNullOrWhiteSpace(calamariExecutable))
            {
                variables.Add("Octopus.Calamari.Executable", calamariExecutable);
                variables.Add("Octopus.Calamari.CopyWorkingDirectoryIncludingKeyTo", "true");
            }

            // Each provider is asked for a handler for the endpoint's target type, and the first
            // one that returns a value wins, so provider order decides when several answer;
            // FirstOrDefault yields null when none does.
            var handlerType = deploymentTargetTypeProviders
                .Select(x => x.HealthCheckActionHandlerForTargetType(machine.Endpoint.DeploymentTargetType))
                .FirstOrDefault(x=>x.Some());

            if (handlerType != null)
            {
                // The log context for this block is given the sensitive variable values for the
                // whole handler run, and the using statement disposes the block afterwards, even
                // if the handler throws.
                using (log.WithinBlock(log.CurrentContext.WithSensitiveValues(variables.GetSensitiveValues())))
                {
                    adHocActionHandlerExecution.Execute(taskContext, variables, machine, handlerType.Value);
                }
            }
            // The same result is returned whether or not a handler ran: an empty script result
            // whose HasLatestCalamariVersion output is "True", the text of true.ToString().
            var result = ScriptResult.Nothing();
            result.OutputVariables[SpecialVariables.HasLatestCalamariVersion] = new OutputVariable(SpecialVariables.HasLatestCalamariVersion, true.ToString());
            return result;
        }

        public virtual ScriptResult Upgrade(TargetManifest manifest)
        {
            return ScriptResult.Nothing();
        }

        public virtual ScriptResult UpdateCalamari()
        {
            return ScriptResult.Nothing();
        }

        public virtual ScriptResult TransferPackage(string filePath, bool useCalamari, TargetManifest targetManifest)
        {
            throw new InvalidOperationException("Cannot transfer packages to HealthChecksViaCalamari endpoints");
        }

        public virtual ScriptResult ImportCertificate(TargetManifest targetManifest)
        {
            throw new InvalidOperationException("Cannot import certificates on HealthChecksViaCalamari endpoints");
        }
    }
}
