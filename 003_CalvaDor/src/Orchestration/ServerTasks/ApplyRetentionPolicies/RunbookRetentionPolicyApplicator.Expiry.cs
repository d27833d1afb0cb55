using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Git;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies
{
    /// <summary>
    /// The queries that decide which runbook runs and snapshots have expired, written from the
    /// callers in RunbookRetentionPolicyApplicator.cs and the reasons it logs.
    /// </summary>
    public partial class RunbookRetentionPolicyApplicator
    {
        /// <summary>
        /// Snapshots assembled before the retention window that are neither the runbook's published
        /// snapshot nor used by any runbook run.
        /// </summary>
        async Task<HashSet<string>> GetExpiredUnpublishedSnapshotIds(IOctopusQueryExecutor queryExecutor, ProjectId projectId, RunbookIdentifier runbookId, CancellationToken cancellationToken)
        {
            var runbookStringId = runbookId.ToLegacyStringId();
            var cutoff = startingPoint.AddDays(-runbookRetentionConfig.SnapshotDaysRetained);

            var publishedSnapshotIds = await queryExecutor.Query<Runbook>()
                .Where(r => r.ProjectId == projectId && r.Id == runbookId && r.PublishedRunbookSnapshotId != null)
                .Select(r => r.PublishedRunbookSnapshotId!)
                .ToListAsync(cancellationToken);

            var candidates = await queryExecutor.Query<RunbookSnapshot>()
                .Where(s => s.ProjectId == projectId && s.RunbookId == runbookStringId && s.Assembled < cutoff)
                .Select(s => s.Id)
                .ToListAsync(cancellationToken);
            if (candidates.Count == 0)
                return new HashSet<string>();

            var usedByRuns = await queryExecutor.Query<RunbookRun>()
                .Where(r => r.ProjectId == projectId && r.RunbookId == runbookStringId)
                .Select(r => r.RunbookSnapshotId)
                .Distinct()
                .ToListAsync(cancellationToken);

            return candidates.Except(publishedSnapshotIds).Except(usedByRuns).ToHashSet();
        }

        HashSet<string> GetExpiredRunIds(IOctopusQueryExecutor queryExecutor, ProjectId projectId, RunbookIdentifier runbookId, CountBasedRunbookRetentionPolicy policy)
        {
            var runbookStringId = runbookId.ToLegacyStringId();
            var runs = queryExecutor.Query<RunbookRun>()
                .Where(r => r.ProjectId == projectId && r.RunbookId == runbookStringId)
                .Select(r => new RunbookRunRetentionCandidate(r.Id, r.EnvironmentId.Value, r.Created))
                .ToList();
            return ExpiredRunIds(runs, policy);
        }

        /// <summary>
        /// Git runbook runs are identified by slug; only runs made from the default branch count.
        /// </summary>
        HashSet<string> GetExpiredGitRunIds(IOctopusQueryExecutor queryExecutor, ProjectId projectId, RunbookGitId runbookId, GitRef defaultBranch, CountBasedRunbookRetentionPolicy policy)
        {
            var runbookStringId = runbookId.ToLegacyStringId();
            var runs = queryExecutor.Query<RunbookRun>()
                .Where(r => r.ProjectId == projectId && r.RunbookId == runbookStringId)
                .ToList()
                .Where(r => r.VersionControlReference?.GitRef is { } gitRef && Equals(gitRef.ToGitRef(), defaultBranch))
                .Select(r => new RunbookRunRetentionCandidate(r.Id, r.EnvironmentId.Value, r.Created))
                .ToList();
            return ExpiredRunIds(runs, policy);
        }

        /// <summary>
        /// Items keep the newest QuantityToKeep runs per environment; Days keep the runs created in
        /// the last QuantityToKeep days.
        /// </summary>
        HashSet<string> ExpiredRunIds(IEnumerable<RunbookRunRetentionCandidate> runs, CountBasedRunbookRetentionPolicy policy)
        {
            if (policy.Unit == RunbookRetentionUnit.Items)
                return runs.GroupBy(r => r.EnvironmentId)
                    .SelectMany(g => g.OrderByDescending(r => r.Created).Skip(policy.QuantityToKeep))
                    .Select(r => r.Id)
                    .ToHashSet();

            var cutoff = startingPoint.AddDays(-policy.QuantityToKeep);
            return runs.Where(r => r.Created < cutoff).Select(r => r.Id).ToHashSet();
        }

        /// <summary>
        /// The newest run of each runbook, environment and tenant in this space: what the runbook
        /// dashboard shows.
        /// </summary>
        List<RunbookRunPartial> GetRunbookRunsOnDashboard(IOctopusQueryExecutor queryExecutor)
        {
            var spaceId = spacePartition.Value.SpaceId;
            return queryExecutor.Query<RunbookRun>()
                .Where(r => r.SpaceId == spaceId)
                .Select(r => new { r.Id, r.Created, r.Name, r.ProjectId, r.RunbookId, r.EnvironmentId, r.TenantId })
                .ToList()
                .GroupBy(r => (r.ProjectId, r.RunbookId, r.EnvironmentId, r.TenantId))
                .Select(g => g.OrderByDescending(r => r.Created).First())
                .Select(r => new RunbookRunPartial(r.Id, r.Created, r.Name))
                .ToList();
        }

        record RunbookRunRetentionCandidate(string Id, string EnvironmentId, DateTimeOffset Created);
    }
}
