using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

/// <summary>
/// Builds the machine list for a deployment or runbook run and writes the machines' details into
/// the manifest as variables. Its logic matches MachinePlanner, except that it receives the
/// cancellation token directly.
/// </summary>
public class FROZEN_MachinePlanner : IMachinePlanner
{
    private readonly IDeploymentTargetFinder machineFinder;
    private readonly IMachineVariableCollector machineVariableCollector;

    public FROZEN_MachinePlanner(IDeploymentTargetFinder machineFinder, IMachineVariableCollector machineVariableCollector)
    {
        this.machineFinder = machineFinder;
        this.machineVariableCollector = machineVariableCollector;
    }

    public async Task EnrichManifestWithMachineVariables(
        DeploymentManifest manifest,
        IExecution deployment,
        ExecutionProcess deploymentProcess,
        TenantTags tenant,
        ExecutionEnvironment executionEnvironment,
        IExecutionCancellation executionCancellation)
    {
        //Find the machines that would be included in the deployment.
        //This list will get stored in the deployment so we can do consistent
        //health checks in the future.
        var machines = await CalculateMachinesInvolvedInDeployment(manifest, deployment, deploymentProcess, tenant, executionEnvironment, executionCancellation.OperationCancellationToken);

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

        // Machine variables are added after the targets are chosen, so the specific, excluded and
        // disabled-machine variables read when building the criteria are never affected by them.
        // AddOrReplace means a value already in the manifest under the same name is overwritten.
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
        CancellationToken cancellationToken)
    {
        var criteria = BuildDeploymentTargetCriteria(manifest, deployment, executionEnvironment);

        // The first branch handles deployments and the second handles runbook runs, because each
        // scenario asks the process for its target roles in a different way.
        var rolesToInclude = deployment.Match(
            _ => deploymentProcess.GetTargetRolesForScenario(),
            _ => deploymentProcess.GetTargetRolesForScenarioForRunbooks());

        // This takes our tenant model from a deployment and converts it into a simpler model for
        // filtering machines on. This doesn't have all the information needed to determine if variables and steps
        // should run, so don't use this for that.
        criteria.LimitByTenants(new[] { tenant });
        // Roles narrow the criteria that already limit by environment, tenant and the include and
        // exclude lists, so a target has to pass every filter.
        criteria.LimitByRoles(rolesToInclude);

        return await machineFinder.FindAll(criteria, cancellationToken);
    }

    static DeploymentTargetCriteria BuildDeploymentTargetCriteria(DeploymentManifest manifest, IExecution deployment, ExecutionEnvironment executionEnvironment)
    {
        var variables = manifest.Variables.ToDictionary();
        var includedMachines = variables.GetStrings(SpecialVariables.Deployment.SpecificMachines);
        var excludedMachines = variables.GetStrings(SpecialVariables.Deployment.ExcludedMachines);
        var deployToDisabledMachines = variables.GetFlag(SpecialVariables.Deployment.DeployToDisabledMachines, false);

        // When the execution environment has a parent, targets in either environment qualify, and
        // WhereNotNull drops a missing id. The include and exclude limits are applied only when
        // their lists are non-empty. Disabled targets are filtered out unless the
        // deploy-to-disabled flag is set, and that flag defaults to false.
        return new DeploymentTargetCriteria()
               .LimitByEnvironments(new[] { deployment.EnvironmentId, executionEnvironment.ParentEnvironmentId }.WhereNotNull().ToArray())
               .LimitByIncludedDeploymentTargetsUnlessEmpty(includedMachines, ExistingItemsOptions.Union)
               .LimitByExcludedDeploymentTargetsUnlessEmpty(excludedMachines)
               .LimitByEnabledDeploymentTargets(!deployToDisabledMachines);
    }
}
