/*
 * Picks the deployment targets that a space-wide cloud-target health check should cover. Get
 * refuses any applicability other than CloudTargetsInSpace and loads every deployment target
 * inside a unit of work. It then drops those whose endpoint type is in the machine-policy
 * health-checked set, and after that drops the disabled ones, logging the counts as it goes. The
 * result is a new list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    /// <summary>
    /// Selects enabled cloud targets for health checks. It accepts only the CloudTargetsInSpace
    /// applicability and throws for any other value.
    /// </summary>
    public class HealthCheckApplicableCloudTargetsQuery : IHealthCheckApplicableMachinesQuery
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public HealthCheckApplicableCloudTargetsQuery(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        public async Task<List<Machine>> Get(ServerTaskId taskId, HealthCheckTaskArguments arguments, ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Checking this first means a misrouted task fails before any storage is touched.
            if (arguments.HealthCheckApplicability != HealthCheckApplicability.CloudTargetsInSpace)
            {
                throw new InvalidOperationException("HealthCheckApplicableCloudTargetsQuery can only be used to retrieve cloud targets");
            }

            // Starts empty so the variable is definitely assigned, since it is only filled inside
            // the lambda, which replaces it with the query result.
            IReadOnlyList<Machine> machines = new List<Machine>();

            await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<DeploymentTarget, string>>(async (deploymentTargetDocumentStore, ct) =>
            {
                // The query has no filter, so every deployment target is read through the
                // full-table cache, and all narrowing happens in memory below.
                machines = await deploymentTargetDocumentStore
                    .WithFullTableCache()
                    .Query()
                    .ToListAsync(ct);

                taskLog.Info("Starting health check for all cloud targets");
            }, cancellationToken);

            // Exclude the target types whose health checks are run by the machine policy
            machines = ExcludeMachinePolicyHealthCheckedMachines(machines);

            taskLog.Verbose($"Found {machines.Count} cloud target{(machines.Count == 1 ? "" : "s")}");

            // Example: if 10 targets remain after the type filter and 3 of them are disabled, 7
            // are returned and the next message reports 3 excluded.
            var applicableMachines = machines.Where(m => !m.IsDisabled).ToList();

            if ((machines.Count - applicableMachines.Count) > 0)
            {
                taskLog.Verbose($"Excluding {machines.Count - applicableMachines.Count} of these cloud target{(machines.Count == 1 ? "" : "s")} as they are disabled");
            }

            return applicableMachines.ToList();
        }

        static List<Machine> ExcludeMachinePolicyHealthCheckedMachines(IEnumerable<Machine> machines)
        {
            // Matches on the endpoint's DeploymentTargetType, so each machine's Endpoint must be
            // non-null here.
            return machines.Where(machine => !HealthCheckMachineQueryConstants.MachinePolicyHealthCheckedTargetTypes.Contains(machine.Endpoint.DeploymentTargetType)).ToList();
        }
    }
}
