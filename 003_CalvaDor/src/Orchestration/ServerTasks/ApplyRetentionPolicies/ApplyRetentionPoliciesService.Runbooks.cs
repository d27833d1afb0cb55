// The rest of ApplyRetentionPoliciesService (GetRunbooks, which LoadRunbooks calls), which no part held: written from its callers and the members beside it.
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;

public partial class ApplyRetentionPoliciesService
{
    /// <summary>
    /// One cleanup scope per database runbook of a known project, then one per runbook of a
    /// version-controlled project that has snapshots on some Git reference.
    /// </summary>
    async Task<IEnumerable<RunbookRetentionPolicyApplicator.CleanupScope>> GetRunbooks(IReadOnlyDictionary<ProjectId, Project> projects, CancellationToken cancellationToken)
    {
        var cleanupScopes = new List<RunbookRetentionPolicyApplicator.CleanupScope>();

        var databaseRunbooks = await runbookDocumentStore.Query().ToListAsync(cancellationToken);
        foreach (var runbook in databaseRunbooks)
        {
            if (projects.TryGetValue(runbook.ProjectId, out var project))
                cleanupScopes.Add(new RunbookRetentionPolicyApplicator.CleanupScope(project, null, runbook));
        }

        var versionControlledProjectIds = projects.Values.Where(p => p.IsVersionControlled).Select(p => p.Id.ToProjectId()).ToArray();
        if (versionControlledProjectIds.Length == 0)
            return cleanupScopes;

        var snapshots = await runbookSnapshotDocumentStore.Query()
            .Where(s => versionControlledProjectIds.Contains(s.ProjectId))
            .ToListAsync(cancellationToken);
        // Snapshots of database runbooks are covered by the scopes above, whatever Git reference
        // they record.
        var databaseRunbookIds = databaseRunbooks.Select(r => r.Id.ToLegacyStringId()).ToHashSet();
        var runbookDetailsByProject = snapshots
            .Where(s => !string.IsNullOrEmpty(s.GitReference?.GitRef) && !databaseRunbookIds.Contains(s.RunbookId))
            .Select(s => new RunbookDetails(s.ProjectId.Value, s.RunbookId, s.GitReference.GitRef))
            .Distinct()
            .GroupBy(d => d.ProjectId);

        foreach (var runbookDetails in runbookDetailsByProject)
        {
            var project = projects[runbookDetails.Key.ToProjectId()];
            var defaultBranch = await GetDefaultBranch(project, cancellationToken);
            await foreach (var cleanupScope in GetGitRunbooks(runbookDetails.ToArray(), project, defaultBranch, cancellationToken))
                cleanupScopes.Add(cleanupScope);
        }

        return cleanupScopes;
    }

    /// <summary>
    /// The project's default branch, resolved once per project and kept for later scopes.
    /// </summary>
    async Task<GitRef> GetDefaultBranch(Project project, CancellationToken cancellationToken)
    {
        if (cachedGitRefs.TryGetValue(project.Id, out var cached))
            return cached;

        var settings = (GitPersistenceSettings)project.PersistenceSettings;
        var defaultBranch = await gitRefResolver.Resolve(project.Id.ToProjectId(), new GitUnknownRef(settings.DefaultBranch.Value), cancellationToken);
        cachedGitRefs[project.Id] = defaultBranch;
        return defaultBranch;
    }
}
