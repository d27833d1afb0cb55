/*
 * Step states with fixed numeric values, running from None at zero to Abandoned at eight.
 */
namespace Octopus.Core.Model.ServerTasks
{
    public enum StepStatus
    {
        None = 0,
        Pending = 1,
        Skipped = 2,
        Conditional = 3,
        Running = 4,
        Succeeded = 5,
        Failed = 6,
        Canceled = 7,
        Abandoned = 8
    }
}
