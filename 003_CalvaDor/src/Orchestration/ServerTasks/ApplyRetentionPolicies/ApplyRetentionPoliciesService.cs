/*
 * Gathers, for the current space, the package versions that releases and runbook snapshots still
 * reference, and builds the per-runbook cleanup scopes that retention logic works from. The space
 * ID comes from a lazily resolved partition and is read on each call. Failures while evaluating
 * release packages are logged as warnings rather than thrown, so the returned set may be
 * incomplete. Runbook loading reads every project into a dictionary keyed by project ID and passes
 * it to GetRunbooks. Git-stored runbooks are loaded one by one, and any that cannot be loaded fall
 * back to a default retention policy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Packages.Retention;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Git;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Serilog;
using EnumerableExtensionMethods = CalvaDor.Extensibility.HostServices.Infrastructure.EnumerableExtensionMethods;

namespace CalvaDor.Orchestration.ServerTasks.ApplyRetentionPolicies
{
    public interface IApplyRetentionPoliciesService
    {
        public IReadOnlyCollection<ReleasePackageReference> DeterminePackagesUsedByReleases(ITaskLog taskLog);

        public IReadOnlyCollection<RunbookSnapshotPackageReference> DeterminePackagesUsedByRunbooks(ITaskLog taskLog);

        public Task<IEnumerable<RunbookRetentionPolicyApplicator.CleanupScope>> LoadRunbooks(CancellationToken cancellationToken);
    }

    public partial class ApplyRetentionPoliciesService : IApplyRetentionPoliciesService
    {
        /// <summary>
        /// Resolved on the first read of Value, so the partition is only needed once a query method
        /// runs, not at construction.
        /// </summary>
        readonly Lazy<ISpecificSpacePartition> spacePartition;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly ILogger logger;
        readonly IDictionary<string, GitRef> cachedGitRefs = new Dictionary<string, GitRef>();

        public ApplyRetentionPoliciesService(Lazy<ISpecificSpacePartition> spacePartition,
            IDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
            IGitRefResolver gitRefResolver,
            IOctopusQueryExecutor queryExecutor,
            ILogger logger)
        {
            this.spacePartition = spacePartition;
            this.projectDocumentStore = projectDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.queryExecutor = queryExecutor;
            this.logger = logger;
        }

        /// <summary>
        /// Returns the evaluator's references even when some evaluations failed, turning each
        /// failure into a task-log warning, so callers get a possibly incomplete set of in-use
        /// versions instead of an exception.
        /// </summary>
        public IReadOnlyCollection<ReleasePackageReference> DeterminePackagesUsedByReleases(ITaskLog taskLog)
        {
            taskLog.Info("Finding package versions used in releases");

            var spaceId = spacePartition.Value.SpaceId;

            var evaluationResult =
                ReleasePackageReferenceEvaluator.GetPackageVersionsUsedInReleases(queryExecutor,
                    spaceId,
                    projectDocumentStore);

            EnumerableExtensionMethods.ForEach(evaluationResult.FailedEvaluations,
                    e => taskLog.Warn($"Error attempting to evaluate Package ID for action '{e.ActionName}' in release '{e.ReleaseVersion}' of project '{e.ProjectId}'. This may prevent unused packages from being deleted. Exception: {e.ExceptionMessage}"));

            return evaluationResult.PackageReferences;
        }

        /// <summary>
        /// Unlike the release path, this writes no start message itself and hands the task log to
        /// the evaluator.
        /// </summary>
        public IReadOnlyCollection<RunbookSnapshotPackageReference> DeterminePackagesUsedByRunbooks(ITaskLog taskLog)
        {
            var spaceId = spacePartition.Value.SpaceId;

            return RunbookPackageReferenceEvaluator.GetPackageVersionsUsedInRunbookSnapshots(queryExecutor,
                spaceId,
                taskLog,
                projectDocumentStore);
        }

        public async Task<IEnumerable<RunbookRetentionPolicyApplicator.CleanupScope>> LoadRunbooks(CancellationToken cancellationToken)
        {
            // Every project is needed, hence the full-table cache; ToDictionary throws if two
            // projects map to the same project ID.
            var projects = (await projectDocumentStore.WithFullTableCache().Query().ToListAsync(cancellationToken)).ToDictionary(p => p.Id.ToProjectId());
            return await GetRunbooks(projects, cancellationToken);
        }

        /// <summary>
        /// Awaits each runbook before yielding it, so scopes arrive in input order, one load at a
        /// time, with the enumerator's cancellation token passed to every load.
        /// </summary>
        private async IAsyncEnumerable<RunbookRetentionPolicyApplicator.CleanupScope> GetGitRunbooks(IReadOnlyList<RunbookDetails> runbookDetails,
            Project project,
            GitRef defaultBranch,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var runbookDetail in runbookDetails)
            {
                yield return await GetGitRunbook(runbookDetail, project, defaultBranch, cancellationToken);
            }
        }

        async Task<RunbookRetentionPolicyApplicator.CleanupScope> GetGitRunbook(RunbookDetails runbookDetails, Project project, GitRef defaultBranch, CancellationToken cancellationToken)
        {
            // Combines the project ID, Git reference and runbook ID strings from the details into
            // the key the runbook store is queried with.
            var runbookId = new RunbookGitId(runbookDetails.ProjectId.ToProjectId(),
                runbookDetails.GitReference.ToGitRef(),
                runbookDetails.RunbookId);

            Runbook? runbook = null;
            try
            {
                // We need to attempt to load the Runbook, but we can continue if we can't.
                // We can still clean up snapshots for the Runbook if we have enough information.
                runbook = await runbookDocumentStore.GetOrNullAsync(runbookId, cancellationToken);
            }
            catch (Exception ex)
            {
                // Any exception, including one from cancellation, is logged and swallowed, and the
                // scope is then built from the ID alone.
                logger.Warning(ex, "Could not load Runbook for project '{ProjectId}' with ID '{RunbookId}'", runbookDetails.ProjectId, runbookDetails.RunbookId);
            }

            // A null result, whether not found or failed, takes the second branch: the ID's slug
            // serves as the name and a DefaultRunbookRetentionPolicy is used, so snapshots can
            // still be cleaned up without the runbook document.
            return runbook != null
                ? new RunbookRetentionPolicyApplicator.CleanupScope(project, defaultBranch, runbook)
                : new RunbookRetentionPolicyApplicator.CleanupScope(project, defaultBranch, runbookId, runbookId.Slug, new DefaultRunbookRetentionPolicy());
        }

        private record RunbookDetails(string ProjectId, string RunbookId, string GitReference);
    }
}
