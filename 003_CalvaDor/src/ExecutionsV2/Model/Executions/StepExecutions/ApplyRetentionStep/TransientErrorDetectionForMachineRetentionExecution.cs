/*
 * Specializes the generic transient-error-detection execution for machine retention, wrapping a
 * guidance execution that uses the retention props.
 */
#nullable enable

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public class TransientErrorDetectionForMachineRetentionExecution : TransientErrorDetectionExecution<RetentionPolicyExecutionProps, GuidanceForMachineRetentionExecution>
{
    /// <summary>
    /// This constructor is private and takes only an id, so outside code must use the public one
    /// and supply the inner execution.
    /// </summary>
    TransientErrorDetectionForMachineRetentionExecution(TransientErrorDetectionExecutionId id) : base(id)
    {
    }

    public TransientErrorDetectionForMachineRetentionExecution(TransientErrorDetectionExecutionId id, GuidanceForMachineRetentionExecution innerExecution) : base(id, innerExecution)
    {
    }
}
