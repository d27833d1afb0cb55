/*
 * The outcome of a task precondition: run now, wait, or fail.
 */
namespace Octopus.Core.Tasks
{
    public enum TaskPreconditionExecutionOutcome
    {
        RunNow,
        Wait,
        Fail
    }
}
