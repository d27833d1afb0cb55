using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.ExecutionsV2.Model.ExecutionEnvironments;
using CalvaDor.ExecutionsV2.Model.Process;
using CalvaDor.Orchestration.ServerTasks.Deploy.Manifest;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    /// <summary>
    /// Builds the machine list for a deployment or runbook run and stores a snapshot of those
    /// machines' details in the manifest variables. The values are fixed for this execution even if
    /// the machines change later.
    /// </summary>
    public class MachinePlanner : IMachinePlanner
    {
        private readonly IDeploymentTargetFinder machineFinder;
        private readonly IMachineVariableCollector machineVariableCollector;

        public MachinePlanner(
            IDeploymentTargetFinder machineFinder,
            IMachineVariableCollector machineVariableCollector)
        {
            this.machineFinder = machineFinder;
            this.machineVariableCollector = machineVariableCollector;
        }

        public async Task EnrichManifestWithMachineVariables(DeploymentManifest manifest,
            IExecution deployment,
            ExecutionProcess deploymentProcess,
            TenantTags tenant,
            ExecutionEnvironment executionEnvironment,
            IExecutionCancellation executionCancellation)
        {
            //Find the machines that would be included in the deployment.
            //This list will get stored in the deployment so we can do consistent
            //health checks in the future.
            var machines = await CalculateMachinesInvolvedInDeployment(manifest, deployment, deploymentProcess, tenant, executionEnvironment, executionCancellation);

            //Collect machine details at the time of deployment.
            //All of the machine properties will get stored in one variable
            //for this deployment, as we need these variable values to
            //be fixed for this deployment.
            var machineVariables = machineVariableCollector.CollectMachines(machines);
            var machineByRoleVariables = machineVariableCollector.CollectMachineByRoleVariables(machines);
            var machineScopedVariables = await machineVariableCollector.CollectMachineScopedVariables(
                machines,
                deployment.EnvironmentId,
                executionCancellation.OperationCancellationToken);

            // Targets are chosen before these variables are added, so the include, exclude and
            // disabled settings come from the manifest as it was before enrichment. AddOrReplace
            // overwrites any existing variable with the same name.
            manifest.Variables.AddOrReplace(machineVariables);
            manifest.Variables.AddOrReplaceRange(machineByRoleVariables.ToList());
            manifest.Variables.AddOrReplaceRange(machineScopedVariables.ToList());
        }

        async Task<IReadOnlyList<DeploymentTarget>> CalculateMachinesInvolvedInDeployment(
            DeploymentManifest manifest,
            IExecution deployment,
            ExecutionProcess deploymentProcess,
            TenantTags tenant,
            ExecutionEnvironment executionEnvironment,
            IExecutionCancellation executionCancellation)
        {
            var criteria = BuildDeploymentTargetCriteria(manifest, deployment, executionEnvironment);

            // The first branch handles deployments and the second handles runbook runs, because
            // each asks the process for its target roles in a different way.
            var rolesToInclude = deployment.Match(
                _ => deploymentProcess.GetTargetRolesForScenario(),
                _ => deploymentProcess.GetTargetRolesForScenarioForRunbooks());

            // This takes our tenant model from a deployment and converts it into a simpler model for
            // filtering machines on. This doesn't have all the information needed to determine if variables and steps
            // should run, so don't use this for that.
            criteria.LimitByTenants([tenant]);
            // The role filter is added to the environment, tenant and machine-list limits, and a
            // target must meet all of them.
            criteria.LimitByRoles(rolesToInclude);

            // Cancellation uses the operation token, which means the same cancellation source as
            // the variable collection above.
            var machines = await machineFinder.FindAll(criteria, executionCancellation.OperationCancellationToken);
            return machines;
        }

        private static DeploymentTargetCriteria BuildDeploymentTargetCriteria(DeploymentManifest manifest, IExecution deployment, ExecutionEnvironment executionEnvironment)
        {
            var variables = manifest.Variables.ToDictionary();
            var includedMachines = variables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
            var excludedMachines = variables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);
            var deployToDisabledMachines = variables.GetFlag(SpecialVariables.Deployment.DeployToDisabledMachines, false);

            // When the execution environment has a parent, targets in that parent environment
            // qualify too, and WhereNotNull drops the parent id when there is none. An empty
            // include or exclude list adds no restriction. Disabled targets are left out unless
            // DeployToDisabledMachines is set, and it defaults to false.
            return new DeploymentTargetCriteria()
                   .LimitByEnvironments(new[] { deployment.EnvironmentId, executionEnvironment.ParentEnvironmentId }.WhereNotNull().ToArray())
                   .LimitByIncludedDeploymentTargetsUnlessEmpty(includedMachines, ExistingItemsOptions.Union)
                   .LimitByExcludedDeploymentTargetsUnlessEmpty(excludedMachines)
                   .LimitByEnabledDeploymentTargets(!deployToDisabledMachines);
        }
    }
}
