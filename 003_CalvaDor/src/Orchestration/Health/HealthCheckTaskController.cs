/*
 * Runs a health check task over deployment targets. It picks targets by environment, machine
 * policy or explicit id list, drops targets that cannot be health-checked, then drops tenanted
 * targets that the requesting user's teams cannot reach. The base controller calls
 * GetApplicableMachines and GetMachinePlans and runs the checks; this class supplies the
 * selection, the per-target step labels and the message texts. Target selection and the tenant
 * filter each read the store in their own transaction.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Deploy;
using CalvaDor.Orchestration.ServerTasks;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker;
using Octopus.Worker.Scripting;
using Nevermore;
using Nevermore.Joins;
using Octopus.Core.Model.Users;

namespace CalvaDor.Orchestration.Health
{
    [TaskController("Health", typeof(HealthCheckTaskArguments))]
    public class HealthCheckTaskController : MachineTaskController
    {
        private readonly HealthCheckTaskArguments arguments;

        public HealthCheckTaskController(HealthCheckTaskArguments arguments, IRelationalStore store, IWorkerFactory workerFactory,
            IMachineFinder machineFinder, ITaskContext taskContext, IHealthCheckService healthCheckService, IMachineService machineService)
            : base(store, workerFactory, machineFinder, taskContext, healthCheckService, machineService)
        {
            this.arguments = arguments;
        }

        protected override IEnumerable<Planned<Machine>> GetMachinePlans(List<Machine> availableMachines)
        {
            // Each target becomes one planned step labelled with its name, so a machine named
            // web01 gives "Check deployment target: web01".
            return availableMachines.Select(m => new {m, name = "Check deployment target: " + m.Name})
                .Select(a => Planned.Create(a.m, a.name));
        }

        protected override List<Machine> GetApplicableMachines()
        {
            var criteria = new MachineCriteria();

            using (var transaction = Store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(HealthCheckTaskController)}.{nameof(GetApplicableMachines)}"))
            {
                // Only one filter applies, in this order: an environment id wins over a machine
                // policy id, which wins over explicit machine ids. With none set, every machine
                // matching the empty criteria is found.
                if (!string.IsNullOrWhiteSpace(arguments.EnvironmentId))
                {
                    var environment = transaction.LoadRequired<DeploymentEnvironment>(arguments.EnvironmentId);
                    Log.Info($"Starting health check for deployment targets in: {environment.Name}");
                    criteria.LimitByEnvironments(arguments.EnvironmentId);
                }
                else if (!string.IsNullOrWhiteSpace(arguments.MachinePolicyId))
                {
                    var machinePolicy = transaction.LoadRequired<Core.Model.Policies.MachinePolicy>(arguments.MachinePolicyId);
                    Log.Info($"Starting health check for deployment targets with policy: {machinePolicy.Name}");
                    criteria.LimitByMachinePolicies(arguments.MachinePolicyId);
                }
                else if (arguments.MachineIds != null && arguments.MachineIds.Count > 0)
                {
                    Log.Info($"Starting health check for a limited set of deployment targets");
                    criteria.LimitByIncludedMachines(arguments.MachineIds);
                }
                else
                {
                    Log.Info("Starting health check for all environments");
                }
            }

            // The in-process filter runs first, so the tenant filter only sees targets that can
            // actually be checked.
            return SkipTenantedTargetsNotSupportedByTeamPermissions(SkipTargetsNotSupportingHealthCheck(MachineFinder.FindAll(criteria)));
        }

        private List<Machine> SkipTenantedTargetsNotSupportedByTeamPermissions(List<Machine> targets)
        {
            // With no tenanted target there is nothing to restrict, so the store is not queried at
            // all.
            if (!targets.Any(x => x.TenantIds.Any())) return targets;

            using (var transaction = Store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(HealthCheckTaskController)}.{nameof(SkipTenantedTargetsNotSupportedByTeamPermissions)}"))
            {
                var serverTaskEvent = GetEventForTaskId(transaction, TaskContext.TaskId);

                // A task with no related event, or one started by the system user, is not
                // restricted by team tenants.
                if (serverTaskEvent == null || serverTaskEvent.Username == User.SystemUser.Username) return targets;

                // Finds teams whose piped member id list contains the user id from the event that
                // started the task.
                var teams = transaction.Query<Team>().Where("[MemberUserIds] LIKE @userIds").LikePipedParameter("userIds", serverTaskEvent.UserId).ToList();
                // If none of the user's teams is scoped to tenants, every target is kept.
                if (!teams.Any(x => x.TenantIds.Any())) return targets;

                // A tenanted target is dropped only when it shares no tenant with any of the
                // user's teams. Tenants {T1, T3} are kept when a team has T3, while tenants {T1}
                // are dropped when the teams only have T2.
                var authorizedTenantIds = teams.SelectMany(x => x.TenantIds).ToArray();
                // Untenanted targets are not filtered.
                var targetsInRestrictedTenants = targets.Where(t => t.TenantIds.Any() && authorizedTenantIds.Intersect(t.TenantIds).None()).ToList();
                Log.Verbose(
                    $"The following machines were excluded from the health check because the user does not have access to their tenants: {string.Join(", ", targetsInRestrictedTenants.Select(t => t.Name))}.");
                return targets.Except(targetsInRestrictedTenants).ToList();
            }
        }

        private Event GetEventForTaskId(IRelationalTransaction transaction, string taskId)
        {
            // Picks the latest event by Occurred among the events whose related documents include
            // this task id.
            var relatedDocuments = transaction.Query<EventRelatedDocument>().Where("RelatedDocumentId", SqlOperand.Equal, taskId);
            return transaction.Query<Event>().InnerJoin(relatedDocuments).On("Id", JoinOperand.Equal, "EventId")
                .OrderByDescending("Occurred").First();
        }

        private List<Machine> SkipTargetsNotSupportingHealthCheck(List<Machine> targets)
        {
            // In-process targets are logged and then excluded from the returned list.
            if (targets.Any(t => t.IsInProcess))
            {
                Log.Verbose("Ignoring targets which don't support health-checks: " + string.Join(", ", targets.Where(t => t.IsInProcess).Select(t => t.Name).ToList()));
            }

            return targets.Where(t => !t.IsInProcess).ToList();
        }

        protected override void InvokeWorkerAction(IWorker worker, Machine machine)
        {
        }

        /// <summary>
        /// n0 formats a count with group separators and no decimals, so 1234 prints as 1,234 in an
        /// English culture. AffectedMachineCountMessage gets the target count, and ProgressMessage
        /// is handed to the progress tracker together with the total.
        /// </summary>
        protected override string AffectedMachineCountMessage => "{0:n0} machines will have their health checks taken.";

        protected override string NoMachinesMessage => "There are no active deployment targets to check";

        protected override string ProgressMessage => "{0:n0} of {1:n0} health checks complete";

        protected override string FatalSummaryMessage => "One or more deployment targets were not available. Please see the output Log for details.";

        protected override string ExceptionMessage => "The health check failed. One or more deployment targets were not available.";
    }
}
