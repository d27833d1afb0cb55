/*
 * Narrows a project's auto-deploy triggers to those whose machine filter matches a given
 * environment and a set of machines. Triggers whose filter is not a MachineFilter are dropped, and
 * each remaining trigger must pass the environment, event and role checks. Empty environment or
 * role lists match anything. Events have no such wildcard: at least one category must overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects.ProjectTrigger;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments
{
    public class AutoDeployTriggerFilter : IAutoDeployTriggerFilter
    {
        public IReadOnlyList<ProjectTrigger> Filter(IReadOnlyList<ProjectTrigger> projectAutoDeployTriggers, DeploymentEnvironmentId environmentId, IReadOnlyList<AutoDeployMachine> autoDeployMachines)
        {
            return projectAutoDeployTriggers
                .Select(trigger => new { trigger, filter = trigger.Filter as MachineFilter })
                .Where(a => a.filter != null)
                .Where(a => {
                    var machineFilter = a.filter;
                    return HasMatchingEnvironmentForProjectTrigger(machineFilter, environmentId)
                           && HasMatchingEventsForProjectTrigger(machineFilter, autoDeployMachines)
                           && HasMatchingRoleForProjectTrigger(machineFilter, autoDeployMachines);
                })
                .Select(a => a.trigger)
                .ToArray();
        }

        public IReadOnlyList<ProjectTrigger> Filter(IReadOnlyList<ProjectTrigger> projectAutoDeployTriggers, DeploymentEnvironmentId environmentId, AutoDeployMachine autoDeployMachine)
        {
            // Wraps the single machine in an array so both overloads share the same checks.
            return Filter(projectAutoDeployTriggers, environmentId, new []{autoDeployMachine});
        }
        
        static bool HasMatchingEventsForProjectTrigger(MachineFilter machineFilter, IReadOnlyList<AutoDeployMachine> autoDeployMachine)
        {
            // Categories come from both the event groups and the explicit category list, merged
            // into one set.
            var eventCategories = machineFilter.EventGroups
                .SelectMany(eventGroup => eventGroup.GetCategories())
                .Union(machineFilter.EventCategories)
                .ToHashSet();

            var autoDeployMachineEventCategories = autoDeployMachine
                .SelectMany(m => m.TriggeredByEvents)
                .Select(e => e.Category)
                .ToHashSet();

            // Example: the filter's groups give {A, B} and the machines raised events in category
            // B, so this returns true. If the filter has no categories at all, it returns false
            // and the trigger is excluded.
            return autoDeployMachineEventCategories.Overlaps(eventCategories);
        }

        static bool HasMatchingEnvironmentForProjectTrigger(MachineFilter machineFilter, DeploymentEnvironmentId environmentId)
        {
            // A null or empty list accepts every environment.
            return machineFilter.EnvironmentIds.IsNullOrEmpty() || machineFilter.EnvironmentIds.Contains(environmentId);
        }

        static bool HasMatchingRoleForProjectTrigger(MachineFilter machineFilter, IReadOnlyList<AutoDeployMachine> autoDeployMachine)
        {
            if (machineFilter.Roles.IsNullOrEmpty())
                return true;

            // Roles from all machines are pooled, so one machine with a matching role is enough.
            // For example, filter roles {web} and machines with roles {db} and {web} match.
            var autoDeployMachineRoles = autoDeployMachine
                .SelectMany(m => m.DeploymentTarget.Roles)
                .ToHashSet();

            return machineFilter.Roles.Overlaps(autoDeployMachineRoles);
        }
    }
}
