/*
 * Wraps the outcome of one trigger's release attempt. On success it carries the evaluated sources
 * and the release, which is null when no release was made. On failure it carries only error
 * messages.
 */
using System.Collections.Generic;
using Octopus.Core.Model.Projects;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

public record GitTriggerReleaseCreationResultData(IEnumerable<EvaluatedGitTriggerSource> EvaluatedSources, Release? Release);

public class GitTriggerReleaseCreationResult : SuccessOrFailureResult<GitTriggerReleaseCreationResultData>
{
    public GitTriggerReleaseCreationResult(IResult<GitTriggerReleaseCreationResultData> result) : base(result)
    {
    }

    public static GitTriggerReleaseCreationResult Success(GitTriggerReleaseCreationResultData data)
        => new(Result<GitTriggerReleaseCreationResultData>.Success(data));

    /// <summary>
    /// The params array lets callers pass one or several error messages.
    /// </summary>
    public static GitTriggerReleaseCreationResult Failed(params string[] errors)
        => new(Result<GitTriggerReleaseCreationResultData>.Failed(errors));
}
