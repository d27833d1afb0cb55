/*
 * Selects the deployment targets a health-check step should examine, then reconciles the
 * deployment's included and automatically excluded machine lists with the result.
 * GetPossibleMachines loads the optional tenant inside a unit of work, builds target criteria from
 * environment, roles, specific and excluded IDs and tenant, and drops cloud region targets. The
 * Update methods read the current ID lists from the variable dictionary and compare them with the
 * checked machines. They return the new lists through caller-supplied callbacks rather than
 * writing the variables themselves.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Orchestration;
using static Octopus.Core.Resources.DeploymentStepProperties;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery;
using Octopus.TinyTypes;
using Octopus.Variables.Special;
using Serilog;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.HealthCheck;

public class HealthCheckCore : IHealthCheckCore
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly IDeploymentTargetFinder machineFinder;
    readonly ITaskLogFactory taskLogFactory;
    readonly ILogger logger;

    public HealthCheckCore(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IDeploymentTargetFinder machineFinder,
        ITaskLogFactory taskLogFactory,
        ILogger logger)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.machineFinder = machineFinder;
        this.taskLogFactory = taskLogFactory;
        this.logger = logger;
    }

    public async Task<IEnumerable<DeploymentTarget>> GetPossibleMachines(
        TenantId? tenantId,
        DeploymentEnvironmentId environmentId,
        IReadOnlyCollection<string> specificMachineIds,
        IReadOnlyCollection<string> excludedMachineIds,
        IEnumerable<string> roles,
        CancellationToken cancellationToken)
    {
        // When no tenant ID is given the query is skipped and tenant stays null; otherwise the
        // tenant is loaded inside a unit of work named for this method.
        var tenant = await unitOfWorkExecutor.Execute(async (Octopus.Core.RelationalStorage.IOctopusQueryExecutor queryExecutor, CancellationToken ct) => tenantId != null ? await queryExecutor.LoadAsync<Tenant>(tenantId.Value, ct) : null, cancellationToken, "GetPossibleMachines");

        // The tenant, null or not, is still mapped and passed to LimitByTenants; specific machine
        // IDs are added with ExistingItemsOptions.Union.
        var criteria = new DeploymentTargetCriteria()
            .LimitByEnvironments(environmentId)
            .LimitByRoles(roles.ToReferenceCollection())
            .LimitByIncludedDeploymentTargetsUnlessEmpty(specificMachineIds, ExistingItemsOptions.Union)
            .LimitByExcludedDeploymentTargetsUnlessEmpty(excludedMachineIds)
            .LimitByTenants(new[] { tenant.Map() });

        var machinesInScope = await machineFinder.FindAll(criteria, cancellationToken);
        // Cloud region targets are removed from the result; the filter is lazy and runs only when
        // the caller enumerates it.
        return machinesInScope.Where(machine => machine.Endpoint.DeploymentTargetType != CloudRegionEndpoint.CloudRegionDeploymentTargetType);
    }

    public IEnumerable<DeploymentTarget> FilterByMachinesAlreadyInvolvedInADeployment(IEnumerable<DeploymentTarget> machines, Octostache.VariableDictionary variables)
    {
        var includedMachineIds = variables.GetStrings(SpecialVariables.Deployment.Machines);

        // Keeps machines whose Id is in the deployment's machine list, ignoring case, so a listed
        // "Machines-1" matches a machine with Id "machines-1".
        return machines.Where(m => includedMachineIds.Contains(m.Id, StringComparer.OrdinalIgnoreCase));
    }

    public bool ShouldIncludeNewMachinesInDeployment(Octostache.VariableDictionary variables)
    {
        // The null default makes an unset variable compare unequal; the test is ordinal and
        // case-sensitive against the enum member's name, so any other text also leaves inclusion
        // off.
        var includeMachinesInDeployment = variables.Get(SpecialVariables.Action.HealthCheck.IncludeMachinesInDeployment, null);
        // Only the IncludeCheckedMachines setting turns inclusion on; an unset variable turns it off.
        return string.Equals(includeMachinesInDeployment, HealthCheckIncludeMachinesInDeployment.IncludeCheckedMachines.ToString());
    }

    public IEnumerable<Planned<DeploymentTarget>> GetMachinePlans(IEnumerable<DeploymentTarget> availableMachines, ITaskLog taskLog)
    {
        // Each machine gets its own future block titled "Check deployment target: " plus its name,
        // all sharing the given task log and log factory.
        return availableMachines.Select(m => new { m, name = $"Check deployment target: {m.Name}" }).Select(a => Planned.CreateFutureBlock(a.m, a.name, taskLog, taskLogFactory));
    }

    public void UpdateIncludedMachines(Octostache.VariableDictionary variables, ICollection<DeploymentTarget> machines, Action<IEnumerable<string>> machineIdAction, ITaskLog taskLog)
    {
        var includedMachineIds = variables.GetStrings(SpecialVariables.Deployment.Machines);

        // New machines are the checked ones whose Id, ignoring case, is not yet in the
        // deployment's machine list.
        var newMachines = machines.Where(m => !includedMachineIds.Contains(m.Id, StringComparer.OrdinalIgnoreCase)).ToList();

        logger.Verbose("Included machine IDs {IncludedMachineIds}", includedMachineIds);
        logger.Verbose("Machine IDs {MachineIds}", machines.Select(m => m.Id));

        var includeMachinesInDeployment = ShouldIncludeNewMachinesInDeployment(variables);

        // The order of these checks decides the outcome: with included [A], checked [A, B] and
        // inclusion off, B is logged as an error and the callback is never called.
        if (newMachines.Any() && !includeMachinesInDeployment)
        {
            // If we shouldn't include new machines in the deployment, log an error whenever we find new machines
            taskLog.Error($"Did not expect new machines to be included in the deployment but found the following: {newMachines.ToCommaDelimitedNames()}");

            return;
        }

        // Reached only when no new machines were found, so this just reports that inclusion is
        // turned off.
        if (!includeMachinesInDeployment)
        {
            taskLog.Info("This step has been configured not to include new machines in the deployment.");
            return;
        }

        if (!newMachines.Any())
        {
            taskLog.Verbose("Did not find any new machines to include in the deployment.");
            logger.Verbose("Did not find any new machines to include in the deployment.");

            return;
        }

        taskLog.Info($"Found new machines to include in the deployment: {newMachines.ToCommaDelimitedNames()}");

        // The list is read again and the new IDs are appended after the existing ones, for example
        // [A] becomes [A, B]; new IDs cannot repeat existing ones because they were filtered out
        // above.
        var includedMachines = variables.GetStrings(SpecialVariables.Deployment.Machines).Concat(newMachines.Select(m => m.Id));

        machineIdAction.Invoke(includedMachines);
    }

    public void UpdateExcludedMachines(Octostache.VariableDictionary variables, IEnumerable<DeploymentTarget> machines, Action<IEnumerable<string>> allAutomaticallyExcludedMachineIdsAction, Action<IEnumerable<string>> allIncludedMachineIdsAction,
        ITaskLog taskLog)
    {
        // Machines with no Health value are not treated as unhealthy and are never excluded here.
        var unhealthyMachineIds = machines
            .Where(machine => machine.Health?.Status == MachineStatus.Unhealthy)
            .Select(machine => machine.Id);

        var excludedMachineIds = variables.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);

        // Except drops IDs that are already excluded and removes repeats, so unhealthy [A, B] with
        // excluded [A] gives [B]; if nothing remains, neither callback is called.
        var newlyExcludedMachineIds = unhealthyMachineIds.Except(excludedMachineIds).ToList();
        if (!newlyExcludedMachineIds.Any())
        {
            taskLog.Info("No machines have been excluded as a result of the health check.");
            return;
        }

        var newlyExcludedMachines = machines.Where(m => newlyExcludedMachineIds.Contains(m.Id, StringComparer.OrdinalIgnoreCase));

        taskLog.Info($"Excluding machines from the deployment: {newlyExcludedMachines.ToCommaDelimitedNames()}");

        // Materialised once, because the same combined list is passed to the first callback and
        // subtracted from the included list below.
        var allAutomaticallyExcludedMachineIds = excludedMachineIds.Concat(newlyExcludedMachineIds).ToArray();
        allAutomaticallyExcludedMachineIdsAction.Invoke(allAutomaticallyExcludedMachineIds);

        // Continuing the example, included [A, B, C] minus excluded [A, B] passes [C] to the
        // second callback.
        var allIncludedMachineIds = variables.GetStrings(SpecialVariables.Deployment.Machines).Except(allAutomaticallyExcludedMachineIds);
        allIncludedMachineIdsAction.Invoke(allIncludedMachineIds);
    }

    public void UpdateReIncludedMachines(Octostache.VariableDictionary variables, IEnumerable<DeploymentTarget> machines, Action<IEnumerable<string>> allAutomaticallyExcludedMachineIdsAction, Action<IEnumerable<string>> allIncludedMachineIdsAction,
        ITaskLog taskLog)
    {
        var excludedMachineIds = variables.GetStrings(SpecialVariables.Deployment.AutomaticallyExcludedMachines);

        // A previously excluded machine is re-included unless it is reported as unhealthy, so a
        // machine whose Health is null also counts.
        var reIncludedMachines = machines
            .Where(machine => machine.Health?.Status != MachineStatus.Unhealthy)
            .Where(machine => excludedMachineIds.Contains(machine.Id, StringComparer.OrdinalIgnoreCase))
            .ToList();

        // Unlike UpdateExcludedMachines, nothing is logged when no machine comes back.
        if (!reIncludedMachines.Any())
        {
            return;
        }

        taskLog.Info($"Including the previously excluded machines in the deployment: {reIncludedMachines.ToCommaDelimitedNames()}");

        // Removes the re-included IDs from the list that was read, ignoring case, so excluded [A,
        // B] with A now healthy passes [B] to the callback.
        excludedMachineIds.RemoveAll(id => reIncludedMachines.Any(machine => string.Equals(machine.Id, id, StringComparison.OrdinalIgnoreCase)));
        allAutomaticallyExcludedMachineIdsAction.Invoke(excludedMachineIds);

        var includedMachines = variables.GetStrings(SpecialVariables.Deployment.Machines);
        // Union keeps the current included IDs and appends the re-included ones not already
        // present.
        allIncludedMachineIdsAction.Invoke(includedMachines.Union(reIncludedMachines.Select(machine => machine.Id)));
    }
}
