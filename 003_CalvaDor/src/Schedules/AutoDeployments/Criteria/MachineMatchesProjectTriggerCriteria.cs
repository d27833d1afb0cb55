/*
 * Auto-deploy criterion that passes when at least one project trigger agrees with the machine on
 * fired events, environment and roles. A machine with no fired events throws, and a failed match
 * is logged with its reason.
 */
using System;
using System.Linq;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Diagnostics;
using Octopus.Shared.Util;
using CalvaDor.Extensibility.Resources.Diagnostics;

namespace CalvaDor.Schedules.AutoDeployments.Criteria
{
    public partial class MachineMatchesProjectTriggerCriteria : AutoDeployCriteria
    {
        
        public MachineMatchesProjectTriggerCriteria(ILog log)
            : base(log)
        {

        }

        public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine, AutoDeployItem autoDeployItem)
        {
            // Machines reaching this check are expected to have raised events, so an empty event
            // list throws.
            if (autoDeployMachine.TriggeredByEvents.None())
                throw new InvalidOperationException("The machine " + autoDeployMachine.DeploymentTarget.Name +
                                                    " did not fire any events but is being considered for auto deploy.");

            var environmentId = autoDeployItem.Key.EnvironmentId;
            // The filters run per trigger in order, and Any stops at the first trigger that passes
            // all three.
            var isMatch = autoDeployItem.ProjectTriggers
                .Where(
                    projectTrigger =>
                        HasMatchingEventsForProjectTrigger(projectTrigger, autoDeployMachine)
                )
                .Where(projectTrigger => HasMatchingEnvironmentForProjectTrigger(projectTrigger, environmentId))
                .Where(projectTrigger => HasMatchingRoleForProjectTrigger(projectTrigger, autoDeployMachine))
                .Any();

            if (isMatch)
            {
                return true;
            }

            LogFailedMatch(autoDeployMachine, autoDeployItem,
                "the machine did not fire an event that matches the trigger criteria for the project and environment");
            return false;
        }

        static bool HasMatchingEnvironmentForProjectTrigger(ProjectTrigger projectTrigger, string environmentId)
        {
            // Triggers without a MachineFilter never match; a null or empty environment list
            // accepts every environment.
            if (!(projectTrigger.Filter is MachineFilter machineFilter))
            {
                return false;
            }

            return machineFilter.EnvironmentIds.IsNullOrEmpty() ||
                   machineFilter.EnvironmentIds.Contains(environmentId);
        }

        static bool HasMatchingRoleForProjectTrigger(ProjectTrigger projectTrigger, AutoDeployMachine autoDeployMachine)
        {
            if (!(projectTrigger.Filter is MachineFilter machineFilter))
            {
                return false;
            }

            var machine = autoDeployMachine.DeploymentTarget;
            // A null or empty role list accepts any machine; otherwise one shared role is enough,
            // so filter roles web and db match a machine with only db.
            return machineFilter.Roles.IsNullOrEmpty() ||
                   machineFilter.Roles.Any(role => machine.Roles.Contains(role));
        }
    }
}
