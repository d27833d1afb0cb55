/*
 * Lists a step's statuses, including pending, conditional, canceled and abandoned.
 */
namespace CalvaDor.ExecutionsV2.Model;

public enum StepStatus
{
    None,
    Pending,
    Skipped,
    Conditional,
    Running,
    Succeeded,
    Failed,
    Canceled,
    Abandoned
}
