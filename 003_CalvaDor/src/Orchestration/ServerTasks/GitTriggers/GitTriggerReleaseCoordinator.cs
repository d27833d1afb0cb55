using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Orchestration.Logging.ProjectTrigger;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

/// <summary>
/// This class orchestrates the evaluation and creation of Releases from project triggers.
/// It acts as the entry point to this group of components.
/// </summary>
public class GitTriggerReleaseCoordinator
{
    GitTriggerChangeEvaluator gitTriggerChangeEvaluator;
    GitTriggerReleaseCreator gitTriggerReleaseCreator;

    public GitTriggerReleaseCoordinator(GitTriggerChangeEvaluator gitTriggerChangeEvaluator, GitTriggerReleaseCreator gitTriggerReleaseCreator)
    {
        this.gitTriggerChangeEvaluator = gitTriggerChangeEvaluator;
        this.gitTriggerReleaseCreator = gitTriggerReleaseCreator;
    }

    /// <summary>
    /// Create new Releases from the project triggers by evaluating changes and then creating the release via the orchestration code.
    /// The result of the operation contains the evaluated sources and resulting release so that the DTO gitrigger response can be mapped.
    /// </summary>
    public async Task<IDictionary<GitTrigger, GitTriggerReleaseCreationResult>> TryCreateReleasesIfRequired(List<GitTrigger> gitTriggers,
        ResolvedGitReferenceLookup resolvedGitReferencesLookup,
        ITriggerLogs triggerLogs,
        CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity(nameof(GitTriggerReleaseCoordinator) + "." + nameof(TryCreateReleasesIfRequired));
        var results = new Dictionary<GitTrigger, GitTriggerReleaseCreationResult>();

        // Triggers are processed one at a time in list order, so release creation for one trigger
        // completes before the next is evaluated.
        foreach (var gitTrigger in gitTriggers)
            results.Add(gitTrigger, await TryCreateReleaseIfRequired(gitTrigger, resolvedGitReferencesLookup, triggerLogs, cancellationToken));

        return results;
    }

    async Task<GitTriggerReleaseCreationResult> TryCreateReleaseIfRequired(GitTrigger gitTrigger,
        ResolvedGitReferenceLookup resolvedGitReferencesLookup,
        ITriggerLogs triggerLogs,
        CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity(nameof(GitTriggerReleaseCoordinator) + "." + nameof(TryCreateReleaseIfRequired));

        // The evaluated sources need passing back as part of the API now as we may have a release or not and the DTO
        // needs to be mapped in all cases.
        // For example, if we have release but there are no release notes, this is a global setting, we will still have a release
        // creation result. Or we may not have a release but have evaluated the sources.
        Release? createdRelease = null;

        try
        {
            var evaluatedSources = await this.gitTriggerChangeEvaluator.Evaluate(gitTrigger, resolvedGitReferencesLookup, triggerLogs, cancellationToken);

            // Create an actual release if we have any changes, this is configured by the file/application filters which causes
            // a project to have a change and therefore require a new release
            if (evaluatedSources.Any(s => s.HasChanges))
            {
                createdRelease = await gitTriggerReleaseCreator.CreateRelease(gitTrigger, evaluatedSources, triggerLogs, cancellationToken);
            }
            else
            {
                triggerLogs.GetLogForTrigger(gitTrigger.Trigger).Info($"No changes detected for trigger '{gitTrigger.Trigger.Name}'");
            }

            return GitTriggerReleaseCreationResult.Success(new GitTriggerReleaseCreationResultData(evaluatedSources, createdRelease));
        }
        catch (Exception e)
        {
            triggerLogs.GetLogForTrigger(gitTrigger.Trigger).Error($"An error has occurred creating a release for trigger '{gitTrigger.Trigger.Name}': {e.Message}");
            return GitTriggerReleaseCreationResult.Failed(e.Message);
        }
    }
}
