/*
 * Wraps a package retention plan as a planned work item with a display name and an optional task
 * log, adding nothing to the base.
 */
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention
{
    public class PlannedMachinePackageRetentionTask : Planned<PackageRetentionTaskPlan>
    {
        public PlannedMachinePackageRetentionTask(PackageRetentionTaskPlan workItem, string name, ITaskLog? taskLog) : base(workItem, name, taskLog)
        {
        }
    }
}
