/*
 * States a deploy step can report; the enum is internal to this assembly.
 */
namespace CalvaDor.Orchestration.Deploy
{
    internal enum StepStatus
    {
        None,
        Pending,
        Skipped,
        Conditional,
        Running,
        Succeeded,
        Failed,
        Cancelled,
        Abandoned
    }
}
