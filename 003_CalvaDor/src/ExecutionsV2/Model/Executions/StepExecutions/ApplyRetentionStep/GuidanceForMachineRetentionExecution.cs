/*
 * Guidance execution specialised for retention policy executions. The public constructor wraps an
 * existing RetentionPolicyExecution, while the ID-only constructor is private.
 */
using CalvaDor.ExecutionsV2.Model.Executions.Ids;

namespace CalvaDor.ExecutionsV2.Model.Executions.StepExecutions.ApplyRetentionStep;

public class GuidanceForMachineRetentionExecution : GuidanceExecution<RetentionPolicyExecutionProps, RetentionPolicyExecution>
{
    GuidanceForMachineRetentionExecution(GuidanceExecutionId id) : base(id)
    {
    }

    public GuidanceForMachineRetentionExecution(GuidanceExecutionId id, RetentionPolicyExecution retentionPolicyExecution) : base(id, retentionPolicyExecution)
    {
    }
}
