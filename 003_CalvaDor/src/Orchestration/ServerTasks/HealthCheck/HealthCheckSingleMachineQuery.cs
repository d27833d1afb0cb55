/*
 * Resolves the machines for a health check aimed at specific machine ids. Get accepts only
 * SingleMachine applicability and queries the machines whose id is in arguments.MachineIds. Inside
 * one unit of work it runs the support filter and then the tenanted team-permissions filter, and
 * it returns a list. Unlike the policy-wide query, it does not screen out disabled machines or
 * endpoint types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    public class HealthCheckSingleMachineQuery : IHealthCheckApplicableMachinesQuery
    {
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly TargetsNotSupportingHealthCheckFilter targetsNotSupportingHealthCheckFilter;
        readonly TenantedTargetsNotSupportedByTeamPermissionsFilter tenantedTargetsNotSupportedByTeamPermissionsFilter;

        public HealthCheckSingleMachineQuery(IUnitOfWorkExecutor unitOfWorkExecutor,
            TargetsNotSupportingHealthCheckFilter targetsNotSupportingHealthCheckFilter,
            TenantedTargetsNotSupportedByTeamPermissionsFilter tenantedTargetsNotSupportedByTeamPermissionsFilter)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.targetsNotSupportingHealthCheckFilter = targetsNotSupportingHealthCheckFilter;
            this.tenantedTargetsNotSupportedByTeamPermissionsFilter = tenantedTargetsNotSupportedByTeamPermissionsFilter;
        }
        
        public async Task<List<Machine>> Get(ServerTaskId taskId, HealthCheckTaskArguments arguments, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (arguments.HealthCheckApplicability != HealthCheckApplicability.SingleMachine)
                throw new InvalidOperationException("HealthCheckApplicableMachinesQuery can only be used to retrieve a single target");

            // Stays null until the unit of work callback assigns it.
            IEnumerable<Machine> machines = null;

            await unitOfWorkExecutor.Execute<IMachinesQuery>(
                async (machinesQuery, ct) =>
                {
                    // Requested ids with no matching machine are simply absent from the result, so
                    // an empty result is possible.
                    machines = await machinesQuery.FindWhere(m => arguments.MachineIds.Contains(m.Id), ct);

                    machines = await targetsNotSupportingHealthCheckFilter.Filter(taskId, machines, taskLog, cancellationToken);
                    machines = await tenantedTargetsNotSupportedByTeamPermissionsFilter.Filter(taskId, machines, taskLog, cancellationToken);

                    // Only the first requested id is named in the log, and nothing is logged when
                    // the filters leave no machines.
                    if (machines.Any()) taskLog.Info("Starting health check for target " + arguments.MachineIds.First());
                }, cancellationToken, nameof(Get));

            // Turns the filtered sequence into a list after the unit of work completes.
            return machines.ToList();
        }
    }
}
