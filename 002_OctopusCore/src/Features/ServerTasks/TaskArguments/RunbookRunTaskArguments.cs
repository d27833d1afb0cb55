/*
 * Carries the runbook run ID as task arguments; it is set once in the constructor.
 */
namespace Octopus.Core.Features.ServerTasks.TaskArguments
{
    public class RunbookRunTaskArguments
    {
        public RunbookRunTaskArguments(string runbookRunId)
        {
            RunbookRunId = runbookRunId;
        }

        public string RunbookRunId { get; }
    }
}
