/*
 * Fixes the transient error detection base type to package retention props with a
 * GuidanceForPackageRetentionExecution as the inner execution. The public constructor takes that
 * inner execution, while the private one only passes an id to the base.
 */
using CalvaDor.ExecutionsV2.Model.ExecutionProps;
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageRetention
{
    public class TransientErrorDetectionForPackageRetentionExecution : TransientErrorDetectionExecution<PackageRetentionOnMachineTransientAndGuidanceProps, GuidanceForPackageRetentionExecution>
    {
        TransientErrorDetectionForPackageRetentionExecution(TransientErrorDetectionExecutionId id) : base(id)
        {
        }

        public TransientErrorDetectionForPackageRetentionExecution(TransientErrorDetectionExecutionId id, GuidanceForPackageRetentionExecution innerExecution) : base(id, innerExecution)
        {
        }
    }
}
