/*
 * Holds what a package retention run needs for one machine: the destination machine, how to
 * connect to it, the optional percentage of free disk space required, and the machine's package
 * cache retention policy.
 */
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Policies;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire.PackageRetention
{
    public class PackageRetentionTaskPlan
    {
        /// <summary>
        /// Arguments are stored as given, with no null checks.
        /// </summary>
        public PackageRetentionTaskPlan(ExecutionsMachine destinationMachine,
                                        DeploymentConnectivityPolicy connectivityPolicy,
                                        int? packageRetentionPercentFreeDiskSpaceRequired,
                                        MachinePackageCacheRetentionPolicy machinePackageCacheRetentionPolicy)
        {
            this.ConnectivityPolicy = connectivityPolicy;
            this.DestinationMachine = destinationMachine;
            this.PackageRetentionPercentFreeDiskSpaceRequired = packageRetentionPercentFreeDiskSpaceRequired;
            MachinePackageCacheRetentionPolicy = machinePackageCacheRetentionPolicy;
        }

        public ExecutionsMachine DestinationMachine { get; }
        public DeploymentConnectivityPolicy ConnectivityPolicy { get; }
        /// <summary>
        /// Unlike the other members, this property can be changed after construction.
        /// </summary>
        public MachinePackageCacheRetentionPolicy MachinePackageCacheRetentionPolicy { get; set; }
        public int? PackageRetentionPercentFreeDiskSpaceRequired { get; }
    }
}
