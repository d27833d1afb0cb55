/*
 * Specializes the transient-error detection execution for single-package acquisition by fixing its
 * props type and its inner execution type, adding no behaviour of its own.
 */
using CalvaDor.ExecutionsV2.Model.Executions;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers.PackageAcquisition.SinglePackageAcquisition;

public class TransientErrorDetectionForPackageAcquisitionExecution
    : TransientErrorDetectionExecution<PackageAcquisitionSinglePackageTransientAndGuidanceProps, GuidanceForPackageAcquisitionExecution>
{
    /// <summary>
    /// Because this constructor is private, only code inside this class can build an instance
    /// without an inner execution.
    /// </summary>
    TransientErrorDetectionForPackageAcquisitionExecution(TransientErrorDetectionExecutionId id) : base(id)
    {
    }

    public TransientErrorDetectionForPackageAcquisitionExecution(TransientErrorDetectionExecutionId id, GuidanceForPackageAcquisitionExecution innerExecution)
        : base(id, innerExecution)
    {
    }
}
