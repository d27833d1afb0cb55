/*
 * Gathers inputs for applying retention policies: the package references used by releases and by
 * runbook snapshots, each logged to the task log, plus runbook cleanup scopes loaded
 * asynchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages.Retention;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies;

public interface IApplyRetentionPoliciesService
{
    IReadOnlyCollection<ReleasePackageReference> DeterminePackagesUsedByReleases(ITaskLog taskLog);
    IReadOnlyCollection<RunbookSnapshotPackageReference> DeterminePackagesUsedByRunbooks(ITaskLog taskLog);
    Task<IEnumerable<RunbookRetentionPolicyApplicator.CleanupScope>> LoadRunbooks(CancellationToken cancellationToken);
}
