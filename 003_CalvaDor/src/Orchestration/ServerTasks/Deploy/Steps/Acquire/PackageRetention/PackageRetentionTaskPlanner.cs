/*
 * Derives one package retention task per destination machine from the planned acquisitions. Only
 * machine acquisitions qualify where Calamari runs on the deployment target and the endpoint is
 * not an offline drop. The first qualifying plan seen for each machine ID supplies the
 * connectivity and retention settings, and that plan's task log is reused.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention
{
    public class PackageRetentionTaskPlanner
    {
        public static IReadOnlyCollection<PlannedMachinePackageRetentionTask> Create(IReadOnlyCollection<Planned<AcquisitionTaskPlan>> acquisitionPlans)
        {
            // ToDictionary keys on the work item, so it throws if two planned entries hold equal
            // work items.
            var taskLogs = acquisitionPlans.ToDictionary(planned => planned.WorkItem, planned => planned.TaskLog);

            return acquisitionPlans
                .Select(plan => plan.WorkItem)
                .OfType<MachinePackageAcquisitionTaskPlan>()
                .Where(plan => plan.CalamariOnDeploymentTarget)
                .Where(plan => plan.RequiredOnMachine.DestinationMachine.Endpoint is not ExecutionsOfflineDropEndpoint)
                .DistinctBy(plan => plan.RequiredOnMachine.DestinationMachine.Id)
                .Select(plan => (new PackageRetentionTaskPlan(plan.RequiredOnMachine.DestinationMachine, plan.ConnectivityPolicy, plan.PackageRetentionPercentFreeDiskSpaceRequired, plan.MachinePackageCacheRetentionPolicy), taskLogs[plan]))
                .Select(plan => new PlannedMachinePackageRetentionTask(plan.Item1, "Run package retention", plan.Item2))
                .ToList();
        }
    }
}
