/*
 * Decides whether a machine that raised events should receive an auto-deployment of a release to a
 * project, environment and optional tenant. The public check runs a chain of protected predicates
 * that stops at the first failure, and each failure logs a verbose reason. Unless a trigger asks
 * for redeployment, a last step compares the release against the dashboard snapshot and the
 * machine's deployment history. Every database read goes through the transaction given at
 * construction. Any exception is logged and counts as "not applicable".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using Nevermore.Joins;
using Octopus.Core.Extensions;
using Octopus.Core.Model;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using CalvaDor.Orchestration.Deploy;
using CalvaDor.Orchestration.Tags;
using Octopus.Shared.Util;
using TriggerMachineFilter = Octopus.Core.Model.Projects.ProjectTrigger.MachineFilter;

namespace CalvaDor.Schedules.AutoDeployments
{
    public partial class MachineFilter : IMachineFilter
    {
        readonly IRelationalTransaction transaction;
        readonly ILog log;
        /// <summary>
        /// Snapshot read only by ReleaseIsNotCurrentOrPendingForMachine, to tell whether the item's
        /// release is already the current one for its project, environment and tenant.
        /// </summary>
        readonly IReadOnlyList<DashboardItem> dashboardItems;

        public MachineFilter(IRelationalTransaction transaction, ILog log, IReadOnlyList<DashboardItem> dashboardItems)
        {
            this.transaction = transaction;
            this.log = log;
            this.dashboardItems = dashboardItems;
        }

        /// <summary>
        /// The checks short-circuit, so the tenant, project and deployment loads in later checks
        /// run only for machines that passed the in-memory environment and trigger checks.
        /// </summary>
        public bool IsAutoDeployMachineApplicableToAutoDeployItem(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            log.Verbose($@"Checking if the machine {autoDeployMachine.Machine.Name} should receive the the auto-deployment of release {autoDeployItem.ReleaseId} (Project:{autoDeployItem.Key.ProjectId} | Environment:{autoDeployItem.Key.EnvironmentId}{(!string.IsNullOrEmpty(autoDeployItem.Key.TenantId) ? $@" | Tenant:{autoDeployItem.Key.TenantId}" : "")})");
            try
            {
                // If the machine is not applicable to the environment
                // or doesn't have at least one matching project trigger
                // or machine is not applicable to the deployment tenant
                // then the machine is not applicable to the auto-deploy item.
                if (!IsMachineApplicableToEnvironment(autoDeployMachine.Machine, autoDeployItem.Key.EnvironmentId)
                    || !DoesMachineHaveAtLeastOneMatchingProjectTrigger(autoDeployItem.ProjectTriggers, autoDeployItem.Key.ProjectId, autoDeployItem.Key.EnvironmentId, autoDeployMachine)
                    || !IsMachineApplicableToTenant(autoDeployMachine.Machine, autoDeployItem.Key.TenantId)
                    || !IsTenantApplicableToProjectAndEnvironment(autoDeployItem.Key.TenantId, autoDeployItem.Key.ProjectId, autoDeployItem.Key.EnvironmentId)
                    || !DoesProjectTenantedDeploymentModeAllowDeployment(autoDeployItem.Key.ProjectId, autoDeployItem.Key.TenantId)
                    || !DoesMachineHaveRolesRelevantToDeployment(autoDeployItem.DeploymentId, autoDeployMachine.Machine))
                    return false;

                // skip the machine if none of the project triggers redeploys to machines that have already been deployed to
                // and if the release is already current or pending for the machine
                if (!autoDeployItem.ProjectTriggers
                        .Select(trigger => trigger.Action as AutoDeployAction)
                        .Where(action => action != null)
                        .Any(action => action.ShouldRedeployWhenMachineHasBeenDeployedTo) &&
                    !ReleaseIsNotCurrentOrPendingForMachine(autoDeployMachine.Machine, autoDeployItem))
                {
                    // Reached only when no AutoDeployAction trigger has
                    // ShouldRedeployWhenMachineHasBeenDeployedTo set and the history check finds
                    // the release current or pending. Triggers whose action is not an
                    // AutoDeployAction are dropped before the flag is read. If any trigger has the
                    // flag, the && stops early and the history query never runs.
                    return false;
                }

                // If the machine is not current or pending
                // then it is applicable to the auto deployment item.
                log.Verbose($"The machine {autoDeployMachine.Machine.Name} is eligible for the auto-deployment of release {autoDeployItem.ReleaseId}.");
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions never reach the caller. The InvalidOperationExceptions from the
                // trigger check and the missing-tenant exception both end here as false.
                log.Error(ex.Message);
                log.Verbose(ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// Reads every trigger for the project from the database instead of using an item's trigger
        /// set. It applies the same three conditions as
        /// DoesMachineHaveAtLeastOneMatchingProjectTrigger. Because this is an iterator, the query
        /// runs at the first enumeration and runs again on every later enumeration.
        /// </summary>
        public IEnumerable<ProjectTrigger> FilterMatchingProjectTriggers(string projectId, string environmentId, AutoDeployMachine autoDeployMachine)
        {
            var triggersForProject = transaction.Query<ProjectTrigger>()
                .Where("[ProjectId] = @projectId")
                .Parameter("projectId", projectId)
                .ToList();

            // get only triggers that match the duplicate filters
            foreach (var projectTrigger in triggersForProject)
            {
                if (HasMatchingEventsForProjectTrigger(projectTrigger, autoDeployMachine) &&
                    HasMatchingEnvironmentForProjectTrigger(projectTrigger, environmentId) &&
                    HasMatchingRoleForProjectTrigger(projectTrigger, autoDeployMachine))
                    yield return projectTrigger;
            }
        }

        /// <summary>
        /// A machine can belong to several environments, and any one match is enough.
        /// </summary>
        protected bool IsMachineApplicableToEnvironment(Machine machine, string environmentId)
        {
            if (machine.EnvironmentIds.Contains(environmentId))
                return true;
            log.Verbose($"The machine {machine.Name} does not belong to the environment with id {environmentId}.");
            return false;
        }

        protected bool IsMachineApplicableToTenant(Machine machine, string tenantId)
        {
            // A null id skips the database read. Any other id, including an empty one, is loaded.
            var tenant = tenantId == null ? null : transaction.Load<Tenant>(tenantId);
            // Throws instead of returning false, so the caller's catch logs the missing tenant and
            // rejects the machine.
            if (!string.IsNullOrEmpty(tenantId) && tenant == null)
                throw new NullReferenceException($"A tenant with id {tenantId} could not be found");
            if (machine.AppliesToTenant(new TenantTagTester(tenant)))
                return true;
            log.Verbose($"The machine {machine.Name} is not applicable to the tenant {tenant?.Name}.");
            return false;
        }

        /// <summary>
        /// Checks the tenant's own connections, not the machine's.
        /// </summary>
        protected bool IsTenantApplicableToProjectAndEnvironment(string tenantId, string projectId, string environmentId)
        {
            if (string.IsNullOrEmpty(tenantId))
                return true;
            var tenant = transaction.LoadRequired<Tenant>(tenantId);
            // ProjectEnvironments maps project ids to environment ids. For example, a tenant
            // linked to Projects-1 with {Environments-1} fails for Projects-1/Environments-2 and
            // also for any other project.
            if (tenant.ProjectEnvironments.TryGetValue(projectId, out var environmentIdsForProject) && environmentIdsForProject.Contains(environmentId))
                return true;
            log.Verbose($"The tenant {tenantId} is not connected to the project {projectId} and environment {environmentId}.");
            return false;
        }

        protected bool DoesProjectTenantedDeploymentModeAllowDeployment(string projectId, string tenantId)
        {
            var project = transaction.LoadRequired<Project>(projectId);
            var isTenant = !string.IsNullOrEmpty(tenantId);
            // For example, tenantId "Tenants-1" needs CanPerformTenantedDeployments, while a null
            // or empty id needs CanPerformUntenantedDeployments. A project that allows both passes
            // either way.
            if (isTenant && project.CanPerformTenantedDeployments())
                return true;
            if (!isTenant && project.CanPerformUntenantedDeployments())
                return true;
            log.Verbose($"The project {projectId} can not perform deployments to the tenant {tenantId} because the tenanted deployment mode is {project.TenantedDeploymentMode}.");
            return false;
        }

        protected bool DoesMachineHaveAtLeastOneMatchingProjectTrigger(
            ISet<ProjectTrigger> projectTriggers,
            string projectId,
            string environmentId,
            AutoDeployMachine autoDeployMachine)
        {
            // An empty event set or trigger set is treated as a broken caller state, not a normal
            // rejection. The throw is caught in IsAutoDeployMachineApplicableToAutoDeployItem.
            if (!autoDeployMachine.TriggeredByEvents.Any())
                throw new InvalidOperationException($"The machine {autoDeployMachine.Machine.Name} did not fire any events but is being considered for auto deploy.");
            if (!projectTriggers.Any())
                throw new InvalidOperationException($"The project {projectId} does not have any triggers but is being considered for auto-deploy.");
            // One trigger must meet all three conditions at once. If trigger A matches the events
            // but not the environment, and trigger B matches the environment but not the events,
            // the result is false.
            if (projectTriggers.Where(projectTrigger => HasMatchingEventsForProjectTrigger(projectTrigger, autoDeployMachine))
                .Where(projectTrigger => HasMatchingEnvironmentForProjectTrigger(projectTrigger, environmentId))
                .Any(projectTrigger => HasMatchingRoleForProjectTrigger(projectTrigger, autoDeployMachine)))
                return true;
            log.Verbose($"The machine {autoDeployMachine.Machine.Name} did not fire an event that matches the trigger criteria for the project with id {projectId} and environment with id {environmentId}.");
            return false;
        }

        private static bool HasMatchingEnvironmentForProjectTrigger(ProjectTrigger projectTrigger, string environmentId)
        {
            var machineFilter = projectTrigger.Filter as TriggerMachineFilter;
            // Triggers whose filter is not a machine filter never match.
            if (machineFilter == null)
                return false;
            // A null or empty environment list accepts any environment.
            return machineFilter.EnvironmentIds.IsNullOrEmpty() || machineFilter.EnvironmentIds.Contains(environmentId);
        }

        private static bool HasMatchingRoleForProjectTrigger(ProjectTrigger projectTrigger, AutoDeployMachine autoDeployMachine)
        {
            var machineFilter = projectTrigger.Filter as TriggerMachineFilter;
            if (machineFilter == null)
                return false;
            var machine = autoDeployMachine.Machine;
            // A null or empty role list accepts any machine. Otherwise the machine needs at least
            // one of the filter's roles.
            return machineFilter.Roles.IsNullOrEmpty() || machineFilter.Roles.Any(role => machine.Roles.Contains(role));
        }

        protected bool DoesMachineHaveRolesRelevantToDeployment(string deploymentId, Machine machine)
        {
            // With no deployment id there are no original roles to compare against, so the machine
            // passes.
            if (deploymentId == null)
                return true;
            var roles = transaction.Load<Deployment>(deploymentId).GetRolesInvolvedInDeployment(transaction);
            if (machine.AppliesToRoles(roles))
                return true;
            log.Verbose($"The machine {machine.Name} did not match any of the roles in the original deployment.");
            return false;
        }

        /// <summary>
        /// Returns true when the release is neither current nor queued or executing for this
        /// machine, environment and tenant. A false result blocks the auto-deployment unless a
        /// trigger asks for redeployment.
        /// </summary>
        protected bool ReleaseIsNotCurrentOrPendingForMachine(Machine machine, AutoDeployItem autoDeployItem)
        {
            var releaseId = autoDeployItem.ReleaseId;
            var environmentId = autoDeployItem.Key.EnvironmentId;
            var tenantId = autoDeployItem.Key.TenantId;

            if (releaseId == null)
                throw new Exception($"Machine ({machine.Name}) cannot process an empty release id.");

            // Uses ordinal comparison. string.Equals treats two nulls as equal, so an untenanted
            // item matches dashboard rows that have no tenant.
            var isCurrentRelease = dashboardItems.Where(dashboardItem => string.Equals(dashboardItem.ProjectId, autoDeployItem.Key.ProjectId, StringComparison.Ordinal))
                .Where(dashboardItem => string.Equals(dashboardItem.EnvironmentId, environmentId, StringComparison.Ordinal))
                .Where(dashboardItem => string.Equals(dashboardItem.TenantId, tenantId, StringComparison.Ordinal))
                .Any(dashboardItem => string.Equals(dashboardItem.ReleaseId, releaseId, StringComparison.Ordinal));

            // get a query to see if this machine been deployed to with the release and environment
            var validTaskQuery = transaction.Query<Deployment>();
            // The inner join keeps only deployments that have a DeploymentRelatedMachine row for
            // this machine.
            validTaskQuery
                .InnerJoin(transaction.Query<DeploymentRelatedMachine>()
                    .Where("[MachineId] = @machineId")
                    .Parameter("machineId", machine.Id)).On("Id", JoinOperand.Equal, "DeploymentId");

            validTaskQuery
                .Where("[ReleaseId] = @releaseId")
                .Where("[EnvironmentId] = @environmentId")
                .Parameter("releaseId", releaseId)
                .Parameter("environmentId", environmentId);

            // SQL "= NULL" never matches, so untenanted items need an explicit IS NULL filter.
            if (tenantId == null)
            {
                validTaskQuery.Where("[TenantId] IS NULL");
            }
            else
            {
                validTaskQuery
                    .Where("[TenantId] = @tenantId")
                    .Parameter("tenantId", tenantId);
            }

            // list of valid tasks states
            var validTaskStates = new List<TaskState>
            {
                TaskState.Queued,
                TaskState.Executing
            };
            // A successful deployment counts only while the release is still current on the
            // dashboard. For example, if the release succeeded on the machine earlier but the
            // dashboard now shows a newer release, the old success is ignored and only queued or
            // executing tasks block.
            if (isCurrentRelease)
                validTaskStates.Add(TaskState.Success);

            // The states are passed as enum names. The subquery ties each deployment's TaskId to a
            // server task in one of those states.
            validTaskQuery
                .Where("[TaskId] IN (SELECT st.Id FROM ServerTask st WHERE st.Id = TaskId AND st.State IN @validTaskStates)")
                .Parameter("validTaskStates", validTaskStates.Select(r => r.ToString()).ToList());

            // if we find any than the release has either been applied, is queued or is executing
            var count = validTaskQuery.Count();
            // Zero matching deployments means nothing current or in flight, so the machine is
            // eligible.
            if (count == 0)
                return true;
            log.Verbose(
                $"The release with id {releaseId} is already current or has been queued for the machine {machine.Name}{(!string.IsNullOrEmpty(tenantId) ? $" and tenant with id {tenantId}" : "")}.");
            return false;
        }
    }
}
