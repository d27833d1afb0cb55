/*
 * Works out which machines a health check task should cover and returns them. Get picks a source
 * from arguments.RestrictedTo: workers, deployment targets, or any machine. Each source is read
 * inside its own unit of work and narrowed by explicit machine ids, a worker pool, an environment
 * or a machine policy, or else taken whole. The loaded list then loses its disabled machines and
 * passes through the two injected filters in turn before being materialised. Progress and counts
 * are written to the task log along the way.
 */
using System.Linq.Expressions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines.DeploymentTargets;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Orchestration;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.HostServices.Model.Environments;
using CalvaDor.Extensibility.HostServices.Model;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck;

public class HealthCheckApplicableMachinesQuery : IHealthCheckApplicableMachinesQuery
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    /// <summary>
    /// Applied first after disabled machines are removed; its output is what the team-permissions
    /// filter below receives.
    /// </summary>
    readonly TargetsNotSupportingHealthCheckFilter targetsNotSupportingHealthCheckFilter;
    readonly TenantedTargetsNotSupportedByTeamPermissionsFilter tenantedTargetsNotSupportedByTeamPermissionsFilter;

    public HealthCheckApplicableMachinesQuery(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        TargetsNotSupportingHealthCheckFilter targetsNotSupportingHealthCheckFilter,
        TenantedTargetsNotSupportedByTeamPermissionsFilter tenantedTargetsNotSupportedByTeamPermissionsFilter)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.targetsNotSupportingHealthCheckFilter = targetsNotSupportingHealthCheckFilter;
        this.tenantedTargetsNotSupportedByTeamPermissionsFilter = tenantedTargetsNotSupportedByTeamPermissionsFilter;
    }

    /// <summary>
    /// The result holds only enabled machines that survived both filters, drawn from the store
    /// chosen by RestrictedTo.
    /// </summary>
    public async Task<List<Machine>> Get(
        ServerTaskId taskId,
        HealthCheckTaskArguments arguments,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Assigned inside whichever unit-of-work delegate runs; the later reads rely on a branch
        // having set it, hence the null-forgiving operator below.
        IReadOnlyList<Machine>? machines = null;

        // RestrictedTo is matched as an exact string, so any other value, including null, falls to
        // the default branch.
        switch (arguments.RestrictedTo)
        {
            case "Workers":
                await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<Worker, string> workerDocumentStore, IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore, CancellationToken ct) =>
                {
                    // Explicit ids take precedence over a pool id: when both are given, the pool
                    // is ignored.
                    if (arguments.MachineIds.Any())
                    {
                        taskLog.InfoFormat("Starting health check for set of machines");
                        machines = await workerDocumentStore.TryGetManyAsync(arguments.MachineIds, cancellationToken);
                    }
                    else if (arguments.WorkerPoolId != null)
                    {
                        // The pool record is loaded first so its name can be logged and its id
                        // converted with ToWorkerPoolId for the membership test.
                        var pool = await workerPoolDocumentStore.GetAsync(arguments.WorkerPoolId.Value, ct);
                        machines = await workerDocumentStore.Query()
                            .Where(x => x.WorkerPoolIds.Contains(pool.Id.ToWorkerPoolId()))
                            .ToListAsync(ct);
                        taskLog.Info($"Starting health check for workers in {pool.Name}");
                    }
                    else
                    {
                        // With no ids and no pool, every worker is read through the full-table
                        // cache.
                        machines = await workerDocumentStore.WithFullTableCache()
                            .Query()
                            .ToListAsync(cancellationToken);
                        taskLog.Info("Starting health check for all worker pools");
                    }
                }, cancellationToken);
                break;
            case "DeploymentTargets":
                await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore, IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, CancellationToken ct) =>
                {
                    // As with workers, explicit ids take precedence over an environment id.
                    if (arguments.MachineIds.Any())
                    {
                        taskLog.InfoFormat("Starting health check for set of machines");
                        machines = await deploymentTargetDocumentStore.TryGetManyAsync(arguments.MachineIds, cancellationToken);
                    }
                    else if (arguments.EnvironmentId != null)
                    {
                        var environment = await deploymentEnvironmentDocumentStore.GetAsync(arguments.EnvironmentId.Value, ct);
                        // The membership condition comes from IsInEnvironment, built from the
                        // loaded environment record.
                        machines = await deploymentTargetDocumentStore.Query()
                            .Where(DeploymentTargetFilterExtensionMethods.IsInEnvironment(environment))
                            .ToListAsync(cancellationToken);
                        taskLog.Info($"Starting health check for deployment targets in {environment.Name}");
                    }
                    else
                    {
                        machines = await deploymentTargetDocumentStore.WithFullTableCache()
                            .Query()
                            .ToListAsync(cancellationToken);
                        taskLog.Info("Starting health check for all environments");
                    }
                }, cancellationToken);
                break;
            default:
                await unitOfWorkExecutor.Execute(async (IMachinesQuery machinesQuery, IReadOnlyDocumentStore<MachinePolicy, string> machinePolicyDocumentStore, CancellationToken ct) =>
                {
                    Func<Machine, bool> filter;
                    // Precedence here differs from the other branches: a machine policy id beats
                    // explicit ids, and a whitespace-only policy id counts as absent. For example,
                    // a policy id plus two machine ids selects every machine on that policy, not
                    // just the two.
                    if (!string.IsNullOrWhiteSpace(arguments.MachinePolicyId))
                    {
                        var policy = await machinePolicyDocumentStore.GetAsync(arguments.MachinePolicyId, ct);
                        taskLog.Info($"Starting health check for machines with policy: {policy.Name}.");
                        // The predicate is a plain Func, so FindWhere receives a delegate to call
                        // for each machine rather than an expression.
                        filter = machine => machine.MachinePolicyId == arguments.MachinePolicyId;
                    }
                    else if (arguments.MachineIds.Any())
                    {
                        taskLog.Info("Starting health check for a limited set of machines.");
                        filter = machine => arguments.MachineIds.Contains(machine.Id);
                    }
                    else
                    {
                        taskLog.Info("Starting health check for all environments and all worker pools.");
                        filter = _ => true;
                    }

                    machines = await machinesQuery.FindWhere(filter, ct);
                }, cancellationToken);
                break;
        }

        // Requested ids are logged apart from the matches counted next, so the two numbers can
        // differ.
        if (arguments.MachineIds.Any())
        {
            taskLog.Verbose($"Health check was requested for {arguments.MachineIds.Count} machine{(arguments.MachineIds.Count == 1 ? "" : "s")}");
        }

        taskLog.Verbose($"Found {machines!.Count} matching machine{(machines.Count == 1 ? "" : "s")}");

        // Machines that have been disabled shouldn't have the health check run against them.
        var machinesList = machines!.Where(m => !m.IsDisabled).ToList();
        // Worked example: 5 found with 2 disabled leaves machinesList with 3 and logs an exclusion
        // of 2; with none disabled nothing is logged.
        if ((machines.Count - machinesList.Count) > 0)
            taskLog.Verbose($"Excluding {machines.Count - machinesList.Count} of these  machine{(machines.Count == 1 ? "" : "s")} as they are disabled");

        IEnumerable<Machine> finalMachineList = machinesList;
        // The permissions filter on the next line sees only what this filter returns, and both
        // receive the same task id, log and token.
        finalMachineList = await targetsNotSupportingHealthCheckFilter.Filter(taskId, finalMachineList, taskLog, cancellationToken);
        finalMachineList = await tenantedTargetsNotSupportedByTeamPermissionsFilter.Filter(taskId, finalMachineList, taskLog, cancellationToken);

        // ToList materialises the filtered sequence so the caller gets a concrete list.
        return finalMachineList.ToList();
    }
}
