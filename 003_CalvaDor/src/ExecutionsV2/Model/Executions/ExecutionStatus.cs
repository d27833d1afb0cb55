/*
 * Two states of an execution, with Executing as the default value.
 */
namespace CalvaDor.ExecutionsV2.Model.Executions;

public enum ExecutionStatus
{
    Executing,
    Complete
}
