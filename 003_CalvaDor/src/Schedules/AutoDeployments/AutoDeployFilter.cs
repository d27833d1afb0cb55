/*
 * Decides which machines and auto-deploy project triggers apply to an auto-deployment. A machine
 * qualifies for an auto-deploy item only when every injected criterion accepts it, and any error
 * counts as a rejection. Triggers are read from the store for one project and limited to enabled
 * auto-deploy triggers. They are yielded lazily, and only when their event, environment and role
 * checks all pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.Schedules.AutoDeployments.Criteria;
using Octopus.Shared.Util;

namespace CalvaDor.Schedules.AutoDeployments
{
    public partial class AutoDeployFilter : IAutoDeployFilter
    {
        readonly IOctopusRelationalStore store;
        readonly ILog log;
        readonly IEnumerable<IAutoDeployCriteria> criteria;

        public AutoDeployFilter(IOctopusRelationalStore store,
                                ILog log,
                                IEnumerable<IAutoDeployCriteria> criteria)
        {
            this.store = store;
            this.log = log;
            this.criteria = criteria;
        }

        public bool IsAutoDeployMachineApplicableToAutoDeployItem(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            // Any exception from a criterion or from building the log message is logged and
            // becomes false, so a failing check rejects the machine instead of propagating.
            try
            {
                // Any stops at the first criterion that rejects, so later criteria are not
                // evaluated; with no criteria registered this is false and the machine is
                // eligible.
                var anyDoNotSatisfied = criteria.Any(criterion => !criterion.MeetsCriteria(autoDeployMachine, autoDeployItem));
                if (anyDoNotSatisfied)
                    return false;

                log.Verbose($"The machine {autoDeployMachine.DeploymentTarget.Name} is eligible for the auto-deployment of release {autoDeployItem.ReleaseId}.");
                return true;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
                log.Verbose(ex.StackTrace);
                return false;
            }
        }

        public IEnumerable<ProjectTrigger> FilterMatchingProjectTriggers(string projectId, string environmentId, AutoDeployMachine autoDeployMachine)
        {
            // Because this method is an iterator, the transaction opens only when enumeration
            // starts and stays open until the caller finishes or disposes the enumerator.
            using (var transaction = store.BeginTransaction(Nevermore.RetriableOperation.Delete | Nevermore.RetriableOperation.Select, nameof(AutoDeployFilter) + "." + nameof(FilterMatchingProjectTriggers)))
            {
                // ToList runs the query once, so the per-trigger checks below work on a
                // materialized list.
                var projectTriggers = transaction.Query<ProjectTrigger>()
                    .Where("[ProjectId] = @projectId AND [IsDisabled] = 0 AND [TriggerType] = @triggerType")
                    .Parameter("projectId", projectId)
                    .Parameter("triggerType", TriggerTypes.AutoDeploy)
                    .ToList();

                foreach (var projectTrigger in projectTriggers)
                {
                    // The checks short-circuit left to right, so the environment and role checks
                    // run only for triggers whose events match.
                    if (HasMatchingEventsForProjectTrigger(projectTrigger, autoDeployMachine) &&
                        HasMatchingEnvironmentForProjectTrigger(projectTrigger, environmentId) &&
                        HasMatchingRoleForProjectTrigger(projectTrigger, autoDeployMachine))
                    {
                        yield return projectTrigger;
                    }
                }
            }
        }

        static bool HasMatchingEnvironmentForProjectTrigger(ProjectTrigger projectTrigger, string environmentId)
        {
            // A trigger whose filter is not a MachineFilter never matches.
            if (!(projectTrigger.Filter is MachineFilter filter)) return false;
            // An empty environment list means the trigger applies to every environment; with
            // [Environments-1] and environmentId Environments-2 the result is false.
            return filter.EnvironmentIds.IsNullOrEmpty() || filter.EnvironmentIds.Contains(environmentId);
        }

        static bool HasMatchingRoleForProjectTrigger(ProjectTrigger projectTrigger, AutoDeployMachine autoDeployMachine)
        {
            if (!(projectTrigger.Filter is MachineFilter filter)) return false;
            var machine = autoDeployMachine.DeploymentTarget;
            // One shared role is enough: filter roles [web, db] against a machine with [web]
            // matches, and an empty role list matches any machine.
            return filter.Roles.IsNullOrEmpty() || filter.Roles.Any(role => machine.Roles.Contains(role));
        }
    }
}
