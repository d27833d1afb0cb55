/*
 * Wraps a success-or-failure result carrying a loaded GitTrigger. Static factories build either
 * outcome, each wrapping a Result of GitTrigger that is passed to the base class.
 */
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers
{
    public class GitTriggerLoadResult : SuccessOrFailureResult<GitTrigger>
    {
        public static GitTriggerLoadResult Success(GitTrigger gitTrigger)
        {
            return new GitTriggerLoadResult(Result<GitTrigger>.Success(gitTrigger));
        }

        public static GitTriggerLoadResult Failed(string error)
        {
            return new GitTriggerLoadResult(Result<GitTrigger>.Failed(error));
        }

        public GitTriggerLoadResult(IResult<GitTrigger> result)
            : base(result)
        { }
    }
}
