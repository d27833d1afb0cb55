/*
 * Machine filter that passes a machine when at least one project trigger's MachineFilter fits it
 * on three counts. A category of one of the machine's fired events must be in the trigger's
 * categories, the key's environment must be allowed, and the roles must overlap. Triggers whose
 * filter is not a MachineFilter are skipped. An empty environment or role list in a filter matches
 * anything.
 */
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;

public class MachineMatchesProjectTriggerMachineFilter : AutoDeployMachineFilter
{
    public override bool MeetsCriteria(AutoDeployMachine autoDeployMachine,
        AutoDeployKey key,
        IReadOnlyList<ProjectTrigger> projectTriggers,
        ITaskLog taskLog)
    {
        // A machine with no fired events is treated as a caller error and throws rather than
        // returning false.
        if (autoDeployMachine.TriggeredByEvents.None())
            throw new InvalidOperationException($"The machine {autoDeployMachine.DeploymentTarget.Name} did not fire any events but is being considered for auto deploy.");
        
        var environmentId = key.EnvironmentId;

        // The query is lazy: Any below stops at the first filter passing all three tests, and the
        // cheaper environment and role tests run only after the event test passes.
        var machineFilters = projectTriggers
            .Select(t => t.Filter as MachineFilter)
            .WhereNotNull()
            .Where(machineFilter => HasMatchingEvent(machineFilter, autoDeployMachine))
            .Where(machineFilter => HasMatchingEnvironment(machineFilter, environmentId))
            .Where(machineFilter => HasMatchingRole(machineFilter, autoDeployMachine));
        
        
        if (machineFilters.Any())
            return true;

        LogFailedMatch(autoDeployMachine, key, "the machine did not fire an event that matches the trigger criteria for the project and environment", taskLog);
        return false;
    }

    static bool HasMatchingEvent(MachineFilter machineFilter, AutoDeployMachine autoDeployMachine)
    {
        // Trigger categories are the union of categories expanded from each event group plus those
        // listed directly; a group giving {A, B} and direct {C} yields {A, B, C}.
        var categoriesInTrigger = machineFilter.EventGroups.SelectMany(eventGroup => eventGroup.GetCategories())
            .Union(machineFilter.EventCategories)
            .ToHashSet();

        var eventsCategoriesFromAutoDeployMachine = autoDeployMachine
            .TriggeredByEvents
            .Select(e => e.Category)
            .ToHashSet();
        
        return eventsCategoriesFromAutoDeployMachine.Overlaps(categoriesInTrigger);
    }

    static bool HasMatchingEnvironment(MachineFilter machineFilter, DeploymentEnvironmentId environmentId)
    {
        // A null or empty EnvironmentIds list means the filter applies to every environment.
        return machineFilter.EnvironmentIds.IsNullOrEmpty() || machineFilter.EnvironmentIds.Contains(environmentId);
    }

    static bool HasMatchingRole(MachineFilter machineFilter, AutoDeployMachine autoDeployMachine)
    {
        var target = autoDeployMachine.DeploymentTarget;
        return machineFilter.Roles.IsNullOrEmpty() || machineFilter.Roles.Overlaps(target.Roles);
    }
}
