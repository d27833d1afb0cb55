/*
 * Decides, for each Git source of a trigger, whether its repository has changed in a way that
 * should lead to a new release. Evaluate walks the sources in order and looks up the reference
 * each one resolved to. It compares that reference's target with the target recorded for the
 * latest release. Only when the two differ does ShouldCreateReleaseFromGitChanges open the
 * repository and test each changed path against the source's include and exclude filters. Every
 * source yields one result in the returned array, in source order, whether or not it could be
 * resolved.
 */
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Git;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Git;
using Octopus.Git.Repositories.References;
using CalvaDor.Orchestration.Logging.ProjectTrigger;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

/// <summary>
/// A source that has been evaluated for changes and has been resolved to a specific Git reference for comparison
/// </summary>
/// <param name="Source">The source</param>
/// <param name="HasChanges">Were there were changes in the source filter since the <see cref="GitTriggerSource.LatestReleaseGitReference"/></param>
/// <param name="GitReference">The Git reference of the <see cref="Source"/> used for comparison</param>
public record EvaluatedGitTriggerSource(GitTriggerSource Source, bool HasChanges, GitRepositoryReference GitReference);

/// <summary>
/// Given a trigger with repository sources, evaluates the git sources to check for changes and returns the changes in the form of <see cref="EvaluatedGitTriggerSource"/>
/// </summary>
public class GitTriggerChangeEvaluator
{
    private readonly IGitRepositoryFactory gitRepositoryFactory;
    public GitTriggerChangeEvaluator(IGitRepositoryFactory gitRepositoryFactory)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
    }

    public async Task<EvaluatedGitTriggerSource[]> Evaluate(GitTrigger gitTrigger, ResolvedGitReferenceLookup resolvedGitReferencesLookup,
        ITriggerLogs triggerLogs, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity(
            $"{nameof(EvaluatedGitTriggerSource)}.{nameof(Evaluate)}"
        );
        
        var evaluatedSources = new List<EvaluatedGitTriggerSource>();

        // One log is fetched per trigger and shared by every source, so all of this trigger's
        // messages go to the same log.
        var taskLog = triggerLogs.GetLogForTrigger(gitTrigger.Trigger);
        foreach (var source in gitTrigger.Sources)
        {
            // Null means the branch could not be resolved. That source is still reported, with
            // HasChanges false and a null GitReference, rather than being skipped.
            var resolvedGitReferenceForComparison = resolvedGitReferencesLookup.TryGetResolvedGitReference(source);
            var hasChanges = false;
            if (resolvedGitReferenceForComparison != null)
            {
                if (source.LatestReleaseGitReference != null)
                {
                    // Equal targets point at the same commit, so no diff is needed. Only differing
                    // targets lead to opening the repository and listing changed paths.
                    if (resolvedGitReferenceForComparison.Target != source.LatestReleaseGitReference.Target)
                    {
                        hasChanges = await ShouldCreateReleaseFromGitChanges(source, resolvedGitReferenceForComparison, taskLog, cancellationToken);
                    }
                    else
                    {
                        taskLog.Verbose($"No changes in repository '{source.RepositoryUrl}' for action '{source.Action.Name}'");
                    }
                }
                else
                {
                    taskLog.Verbose("No previous Git reference found for trigger source for action '" + source.Action.Name +
                                    "'");
                    // With no earlier reference to compare against, any resolved source counts as
                    // changed, so a release can be created for it.
                    hasChanges = true;
                }
            }
            else
            {
                taskLog.Warn($"Could not resolve Git reference '{source.Branch}' from repository '{source.RepositoryUrl}' for trigger source for action '{source.Action.Name}'");
            }

            // A source that could not be resolved is added here too, carrying the null reference.
            evaluatedSources.Add(new EvaluatedGitTriggerSource(source, hasChanges, resolvedGitReferenceForComparison));
        }

        return evaluatedSources.ToArray();
    }
    
    private async Task<bool> ShouldCreateReleaseFromGitChanges(GitTriggerSource source, GitRepositoryReference comparisonReference, Octopus.Diagnostics.ILog taskLog, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity($"{nameof(EvaluatedGitTriggerSource)}.{nameof(ShouldCreateReleaseFromGitChanges)}");

        var createRelease = false;
        taskLog.Info(
            $"Comparing '{source.LatestReleaseGitReference?.Reference}@{source.LatestReleaseGitReference?.Target}' to '{comparisonReference.Reference}@{comparisonReference.Target}' in repository '{source.RepositoryUrl}' for action '{source.Action.Name}'");

        // If the latest-release reference is missing, the diff is skipped and the method returns
        // false.
        if (source.LatestReleaseGitReference != null && comparisonReference != null)
        {
            var repository = await gitRepositoryFactory.GetOrCreate(
                new GitRepositoryAccessSettings(source.RepositoryUrl, source.Credentials), cancellationToken);

            // Only changed file paths are used; whether a path counts depends solely on the
            // include and exclude filters.
            var changes = await repository.GetFilePathsChangedBetween(source.LatestReleaseGitReference, comparisonReference, cancellationToken);

            foreach (var change in changes)
            {
                taskLog.Verbose($"Path '{change}' changed");
                if (PathMatcher.PassesFilter(source.IncludePaths, source.ExcludePaths, change))
                {
                    taskLog.Info($"Path '{change}' matches Git trigger filter for action '{source.Action.Name}'");
                    createRelease = true;
                    // The first matching path is enough; later paths are neither logged nor
                    // checked.
                    break;
                }
            }
        }

        return createRelease;
    }
}
