/*
 * Finds the Git snapshot reference behind the execution a plan belongs to. Deployments read it
 * from their release, found by the execution's snapshot id. Runbook runs read it from the run
 * document, found by the execution id. Any other execution type gives null.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class ExecutionPlanVersionControlReferenceProvider : IExecutionPlanVersionControlReferenceProvider
    {
        readonly ExecutionPlan plan;
        private readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;

        public ExecutionPlanVersionControlReferenceProvider(ExecutionPlan plan, IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore, IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore)
        {
            this.plan = plan;
            this.releaseDocumentStore = releaseDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
        }

        public async Task<SnapshotGitReference?> GetVersionControlReference(CancellationToken cancellationToken)
        {
            if (plan.Execution.ExecutionType == ExecutionType.Deployment)
            {
                // The null-forgiving operator assumes every deployment execution has a snapshot
                // id. If it is missing, ToDeploymentSnapshotId receives null.
                var release = await releaseDocumentStore.GetAsync(plan.Execution.ExecutionSnapshotId!.ToDeploymentSnapshotId(), cancellationToken);
                return release.VersionControlReference;
            }

            if (plan.Execution.ExecutionType == ExecutionType.Runbook)
            {
                // The execution id itself is converted to a runbook run id, so the run document
                // shares its identity with the execution.
                var run = await runbookRunDocumentStore.GetAsync(plan.Execution.Id.ToRunbookRunId().Value, cancellationToken);
                return run.VersionControlReference;
            }

            // Reached for execution types other than deployment or runbook; callers must handle a
            // null reference.
            return null;
        }
    }
}
