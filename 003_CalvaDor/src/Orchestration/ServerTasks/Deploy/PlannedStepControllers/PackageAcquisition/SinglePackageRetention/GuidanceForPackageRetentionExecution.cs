/*
 * Ties the guidance execution base type to package retention by fixing its props type and its
 * inner PackageRetentionOnMachineExecution. Both constructors only forward to the base, one with
 * an inner execution and one without.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.Ids;
using CalvaDor.ExecutionsV2.Model.Machines;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    public class GuidanceForPackageRetentionExecution
        : GuidanceExecution<PackageRetentionOnMachineTransientAndGuidanceProps, PackageRetentionOnMachineExecution>
    {
        public GuidanceForPackageRetentionExecution(GuidanceExecutionId id) : base(id)
        {
        }

        public GuidanceForPackageRetentionExecution(GuidanceExecutionId id, PackageRetentionOnMachineExecution execution)
            : base(id, execution)
        {
        }
    }
}
