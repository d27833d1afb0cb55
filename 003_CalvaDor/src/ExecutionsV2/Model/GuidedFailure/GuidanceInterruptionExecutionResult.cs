/*
 * Outcomes of a guidance interruption: complete, retry the execution, or retry the interruption.
 */
namespace CalvaDor.ExecutionsV2.Model.GuidedFailure;

public enum GuidanceInterruptionExecutionResult
{
    Complete,
    RetryExecution,
    RetryInterruption
}
