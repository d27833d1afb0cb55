using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.GitCredentials;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Git.Repositories.References;
using CalvaDor.Orchestration.Logging.ProjectTrigger;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

/// <summary>
/// This class is a simple group value just to make the logic mode readable.
/// </summary>
internal record ResolveGitTriggerGrouping(string? RepositoryUrl,
    string? Branch,
    GitRepositoryAccessCredential? Credentials);

/// <summary>
/// This class is responsible for resolving the git triggers into unique groups of repository and branch to then
/// resolve the head commit for each branch.
/// </summary>
public class GitTriggerReferenceResolver
{
    readonly IGitRepositoryFactory gitRepositoryFactory;

    public GitTriggerReferenceResolver(IGitRepositoryFactory gitRepositoryFactory)
    {
        this.gitRepositoryFactory = gitRepositoryFactory;
    }

    /// <summary>
    /// Resolves the Git references for each trigger via the unique grouping of repository and branch. The results here can
    /// then be mapped back to the triggers for later processing.
    /// </summary>
    public async Task<ResolvedGitReferenceLookup> CreateResolvedGitReferenceLookup(List<GitTrigger> gitTriggers, ITriggerLogs triggerLogs, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity(nameof(GitTriggerReferenceResolver) + "." + nameof(CreateResolvedGitReferenceLookup));

        // Short-circuits so an empty trigger list makes no repository or network calls and yields
        // an empty lookup.
        if (gitTriggers.Count == 0)
            return new ResolvedGitReferenceLookup(new Dictionary<GitTriggerSource, GitRepositoryReference?>());

        // Note: Do not invoke the GitTriggerChangeEvaluator to avoid repeated network calls to fetch the head commit for each
        // branch. Get all of the project triggers grouped by their unique repository url, branch and credentials so that we
        // can parallel execute the retrieval of the references (ie the head commit for each branch)
        var resolvedGitReferences = await Task.WhenAll(gitTriggers.SelectMany(t => t.Sources.Select(s => (Trigger:t, Source:s)))
                .GroupBy(s => new ResolveGitTriggerGrouping(s.Source.RepositoryUrl, s.Source.Branch, s.Source.Credentials))
                .ToDictionary(g => g.Key, g => g.ToList())
                .Select(async detail => (Reference: await ResolveDefaultBranch(detail.Key, detail.Value, triggerLogs, cancellationToken), detail.Value))
                .ToList()
                );

        var resolvedGitReferenceLookup = new Dictionary<GitTriggerSource, GitRepositoryReference>();

        // The results of the above need to be mapped back to their triggers
        // Ex: we may have 3 triggers that use the same repository, credentials and branch and we only need to know the
        // reference for that branch that we then map back to each trigger.
        foreach (var resolvedGitReference in resolvedGitReferences)
        {
            var reference = resolvedGitReference.Reference;
            var triggersForComparison = resolvedGitReference.Value;

            // Add throws if the same source instance occurs under two triggers, since each source
            // maps to exactly one key here.
            foreach (var trigger in triggersForComparison)
                resolvedGitReferenceLookup.Add(trigger.Source, reference);
        }

        return new ResolvedGitReferenceLookup(resolvedGitReferenceLookup);
    }

    /// <summary>
    /// Never throws for repository failures: errors and unresolved refs are logged once per trigger
    /// in the group and null is returned, so one bad repository does not fail the Task.WhenAll for
    /// the others.
    /// </summary>
    async Task<GitRepositoryReference?> ResolveDefaultBranch(ResolveGitTriggerGrouping repository,
        List<(GitTrigger Trigger, GitTriggerSource Source)> gitTriggersAndSources,
        ITriggerLogs triggerLogs,
        CancellationToken cancellationToken)
    {
        try
        {
            // The URL and credentials are passed with null-forgiving operators, so a source
            // lacking them fails here and lands in the catch, logging an error for every trigger
            // in the group.
            var gitRepository = await gitRepositoryFactory.GetOrCreate(new GitRepositoryAccessSettings(repository.RepositoryUrl!, repository.Credentials!), cancellationToken);
            // Explicitly invalidate to avoid potentially getting stale references. These are currently initialized when
            // the git repository is first retrived and then cached. Previously the explicit refresh only occurred for GIT
            // Resource checkouts for steps, variables, runbooks
            await gitRepository.InvalidateReferences(cancellationToken);
            // A null result means the branch does not exist or cannot be resolved; it is warned
            // about but still stored in the lookup as null.
            var resolvedGitReference = await gitRepository.ResolveGitRefOrNull(repository.Branch, cancellationToken);
            if (resolvedGitReference == null)
            {
                foreach (var gitTriggerAndSource in gitTriggersAndSources)
                {
                    var triggerLogSink = triggerLogs.GetLogForTrigger(gitTriggerAndSource.Trigger.Trigger);
                    triggerLogSink.Warn($"Could not resolve Git ref '{repository.Branch}' in repository '{repository.RepositoryUrl}'");
                }
            }

            return resolvedGitReference;
        }
        catch (Exception ex)
        {
            // Only the exception message is logged per trigger; the stack trace is not kept.
            foreach (var gitTriggerAndSource in gitTriggersAndSources)
            {
                var triggerLogSink = triggerLogs.GetLogForTrigger(gitTriggerAndSource.Trigger.Trigger);
                triggerLogSink.Error($"Error resolving Git ref '{repository.Branch}' in repository '{repository.RepositoryUrl}': {ex.Message}");
            }
            return null;
        }
    }
}
