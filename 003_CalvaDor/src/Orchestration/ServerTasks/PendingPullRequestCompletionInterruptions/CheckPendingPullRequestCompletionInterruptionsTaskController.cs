/*
 * Checks the live status of pull requests linked to a set of interruptions and records the
 * results. Execute loads the interruptions with their pull requests, then the space Git
 * credentials, then one planned log block per interruption. Blocks run in parallel; each queries
 * the Git vendor for every pull request that is not yet merged or closed. Changed statuses are
 * written back in a separate unit of work per interruption, together with form flags, and the
 * interruption is submitted once every pull request is merged or closed. A shared counter tallies
 * merges across the parallel blocks.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Git.PullRequests;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Kubernetes.ArgoCD.Git;
using Octopus.Core.Git.Authentication.Conversion;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.GitCredentials;
using Octopus.Core.Model.GitCredentials.Spaces;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Tasks;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Plumbing;

namespace CalvaDor.Orchestration.ServerTasks.PendingPullRequestCompletionInterruptions
{
    [TaskController("CheckPendingPullRequestCompletionInterruptions", typeof(CheckPendingPullRequestCompletionInterruptionsTaskArguments))]
    public class CheckPendingPullRequestCompletionInterruptionsTaskController : ITaskController
    {
        readonly CheckPendingPullRequestCompletionInterruptionsTaskArguments arguments;
        readonly ITaskLogFactory taskLogFactory;
        readonly ITaskLogStack taskLogStack;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory;
        readonly WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle;

        public CheckPendingPullRequestCompletionInterruptionsTaskController(
            CheckPendingPullRequestCompletionInterruptionsTaskArguments arguments,
            ITaskLogFactory taskLogFactory,
            ITaskLogStack taskLogStack,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            SpaceGitCredentialSelector.Factory gitCredentialSelectorFactory,
            WaitForArgoCDPullRequestsFeatureToggle waitForArgoCDPullRequestsFeatureToggle)
        {
            this.arguments = arguments;
            this.taskLogFactory = taskLogFactory;
            this.taskLogStack = taskLogStack;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.gitCredentialSelectorFactory = gitCredentialSelectorFactory;
            this.waitForArgoCDPullRequestsFeatureToggle = waitForArgoCDPullRequestsFeatureToggle;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // When the feature toggle is off the task ends here, before anything is loaded or
            // logged.
            if (!await waitForArgoCDPullRequestsFeatureToggle.IsEnabled(cancellationToken)) return;

            // The summary log takes the correlation id of the log currently at the top of the
            // stack; per-pull-request blocks are created under the planned blocks instead.
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);

            var interruptions = await GetInterruptionsWithPullRequestsToCheck(cancellationToken);

            if (interruptions.Count == 0)
            {
                taskLog.Info("No interruptions to check. This indicates the interruptions have been deleted.");
                return;
            }

            // Credentials are loaded once and the same list is matched against each repository URL
            // inside the parallel loop.
            var gitCredentials = await LoadGitCredentials(cancellationToken);

            var plannedItems = await GetPlannedItems(interruptions, taskLog, cancellationToken);

            // WorkItem may be null, so it counts as zero. The total includes pull requests already
            // merged or closed, and the loop below increments progress for those too, so the
            // progress count can reach this total.
            var totalPrsToCheck = plannedItems.SelectMany(pi => pi.WorkItem?.PullRequests ?? []).Count();

            var progress = new ProgressTracker(taskLog);

            taskLog.InfoFormat("Checking {0:n0} Pull {0:p:Requests} linked to {1:p:interruptions}", totalPrsToCheck, interruptions.Count);

            progress.Begin("{0:n0} of {1:n0} Pull Requests checks complete", totalPrsToCheck);

            // Updated with Interlocked.Increment because blocks run concurrently. It only counts
            // pull requests checked in this run that are now merged, not ones that were already
            // merged.
            var prsMerged = 0;

            await OctoParallel.ForEach(
                plannedItems,
                MaxParallelism.DefaultForMixedTasks,
                async (plannedBlock, ct) =>
                {
                    if (plannedBlock.WorkItem is not null)
                    {
                        // Merge and close notices go to the log of the interrupted task itself,
                        // found by the interruption's correlation id, not to this task's log.
                        var executionTaskLog = taskLogFactory.Create(plannedBlock.WorkItem.Interruption.CorrelationId.ToCorrelationId());

                        // Local to one block, so no other block writes to it. Add throws if the
                        // same pull request id appears twice in one interruption's list.
                        var changedPullRequestStatuses = new Dictionary<InterruptionPullRequestId, InterruptionPullRequestStatus>();

                        foreach (var pullRequest in plannedBlock.WorkItem.PullRequests)
                        {
                            var formattedPullRequestLink = $"[{pullRequest.Title} (#{pullRequest.Number})]({pullRequest.Url})";

                            // Merged and Closed count as final: no vendor call is made for them.
                            if (pullRequest.Status == InterruptionPullRequestStatus.Merged ||
                                pullRequest.Status == InterruptionPullRequestStatus.Closed)
                            {
                                plannedBlock.TaskLog.Info($"Pull request {formattedPullRequestLink} is already {pullRequest.Status} and does not need to be checked");
                            }
                            else
                            {
                                var prBlock = Planned.CreateBlock(pullRequest, $"Checking '{pullRequest.Title} (#{pullRequest.Number})'", plannedBlock.TaskLog, taskLogFactory);
                                prBlock.TaskLog.Info("Checking " + formattedPullRequestLink);

                                var repositoryUri = new Uri(pullRequest.RepositoryUrl);
                                var gitCredential = ResolveMatchingGitCredential(repositoryUri, gitCredentials);
                                if (gitCredential is null) return;

                                var pullRequestStatus = await CheckPullRequestStatus(repositoryUri, pullRequest.Number, gitCredential, prBlock.TaskLog, ct);

                                prBlock.TaskLog.Info($"PR status: {pullRequestStatus}");

                                // The vendor status is mapped to the interruption's own status
                                // enum before it is compared and stored.
                                var interruptionPullRequestStatus = pullRequestStatus.ToInterruptionPullRequestStatus();

                                if (interruptionPullRequestStatus != pullRequest.Status)
                                {
                                    changedPullRequestStatuses.Add(pullRequest.Id, interruptionPullRequestStatus);
                                    // The in-memory pull request is changed as well, so the All
                                    // checks below see the new status. The dictionary carries the
                                    // same change into UpdateInterruption, which reloads the
                                    // records in a new unit of work.
                                    pullRequest.ChangeStatus(interruptionPullRequestStatus);
                                }

                                if (interruptionPullRequestStatus == InterruptionPullRequestStatus.Merged)
                                {
                                    Interlocked.Increment(ref prsMerged);
                                }

                                LogMergedOrClosedToExecutionTaskLog(executionTaskLog, interruptionPullRequestStatus, formattedPullRequestLink);

                                taskLogFactory.Finish(prBlock.TaskLog);
                            }
                            progress.Increment();
                        }

                        // All returns true on an empty list, so an interruption with no pull
                        // requests counts as completed and merged and is submitted.
                        var allPullRequestsCompleted =
                            plannedBlock.WorkItem.PullRequests.All(pr => pr.Status is InterruptionPullRequestStatus.Merged or InterruptionPullRequestStatus.Closed);
                        var allPullRequestsMerged = plannedBlock.WorkItem.PullRequests.All(pr => pr.Status is InterruptionPullRequestStatus.Merged);

                        await UpdateInterruption(plannedBlock.WorkItem.Interruption.Id, changedPullRequestStatuses, allPullRequestsCompleted, allPullRequestsMerged, ct);
                    }
                },
                taskLogFactory,
                cancellationToken);

            progress.Complete();
            taskLog.InfoFormat("Checked {0:n0} pull requests. {1:n0} were successfully merged.", totalPrsToCheck, prsMerged);
        }

        /// <summary>
        /// Writes only for final states. For example, Merged logs "Pull request [Fix (#12)](url)
        /// has been merged" as a highlight, and Closed logs "... has been closed" as a warning.
        /// Other statuses are ignored.
        /// </summary>
        static void LogMergedOrClosedToExecutionTaskLog(ITaskLog executionTaskLog, InterruptionPullRequestStatus interruptionStatus, string formattedPullRequestLink)
        {
            if (interruptionStatus is not InterruptionPullRequestStatus.Merged and not InterruptionPullRequestStatus.Closed) return;

            var category = interruptionStatus == InterruptionPullRequestStatus.Merged ? LogCategory.Highlight : LogCategory.Warning;
            executionTaskLog.Write(category, "Pull request " + formattedPullRequestLink + " has been " + interruptionStatus.ToString().ToLower());
        }

        /// <summary>
        /// Runs in its own unit of work per interruption. It reloads the interruption and its
        /// changed pull requests so the saved values come from the store rather than from the
        /// copies loaded at the start.
        /// </summary>
        async Task UpdateInterruption(
            string interruptionId,
            Dictionary<InterruptionPullRequestId, InterruptionPullRequestStatus> changedPullRequestStatuses,
            bool allPullRequestsCompleted,
            bool allPullRequestsMerged,
            CancellationToken cancellationToken)
        {
            await unitOfWorkExecutor.Execute(async (IDocumentStore<Interruption, string> interruptionStore, IDocumentStore<InterruptionPullRequest, InterruptionPullRequestId> pullRequestStore, CancellationToken ct) =>
                {
                    var interruptionUpdate = await interruptionStore.GetAsync(interruptionId, ct);
                    // Form values are strings, so the flags are stored as bool.ToString(), giving
                    // "True" or "False".
                    interruptionUpdate.Form.Values["AllPullRequestsCompleted"] = allPullRequestsCompleted.ToString();
                    interruptionUpdate.Form.Values["AllPullRequestsMerged"] = allPullRequestsMerged.ToString();

                    // The interruption is submitted only when no pull request is still open or
                    // unknown. Otherwise only the flags are saved and it stays pending.
                    if (allPullRequestsCompleted)
                    {
                        interruptionUpdate.Submit();
                    }

                    await interruptionStore.Update(interruptionUpdate, ct);

                    // Only pull requests whose status changed in this run are fetched and updated.
                    // An empty dictionary leads to no pull request writes, though the interruption
                    // is still updated.
                    var pullRequestsUpdate = await pullRequestStore.TryGetManyAsync(changedPullRequestStatuses.Keys, ct);

                    foreach (var pullRequest in pullRequestsUpdate)
                    {
                        pullRequest.ChangeStatus(changedPullRequestStatuses[pullRequest.Id]);
                        await pullRequestStore.Update(pullRequest, ct);
                    }
                },
                cancellationToken,
                nameof(UpdateInterruption));
        }

        /// <summary>
        /// Reads the interruptions named in the task arguments along with all of their pull
        /// requests, using one query for the pull requests instead of one query per interruption.
        /// </summary>
        async ValueTask<IReadOnlyList<InterruptionWithPullRequests>> GetInterruptionsWithPullRequestsToCheck(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<Interruption, string> interruptionStore,
                IReadOnlyDocumentStore<InterruptionPullRequest, InterruptionPullRequestId> pullRequestStore,
                CancellationToken ct) =>
            {
                // Materialised once so the same id list serves both the interruption lookup and
                // the Contains filter in the query.
                var interruptionIds = arguments.InterruptionIds.ToList();

                var interruptions = await interruptionStore.TryGetManyAsync(interruptionIds, ct);

                var prs = await pullRequestStore.Query()
                    .Where(ipr => interruptionIds.Contains(ipr.InterruptionId))
                    .ToListAsync(ct);

                // Pull requests are grouped by interruption id. An interruption with no matching
                // pull requests gets an empty list from GetValueOrDefault rather than an
                // exception.
                var iprLookup = prs.GroupBy(ipr => ipr.InterruptionId).ToDictionary(grp => grp.Key, grp => grp.ToList());

                return interruptions
                    .Select(i => new InterruptionWithPullRequests(i, iprLookup.GetValueOrDefault(i.Id, [])))
                    .ToList();
            }, cancellationToken, nameof(GetInterruptionsWithPullRequestsToCheck));
        }

        /// <summary>
        /// Creates one future log block per interruption, named after the server task the
        /// interruption belongs to. This costs one task-name query per interruption, all inside a
        /// single unit of work.
        /// </summary>
        async Task<List<Planned<InterruptionWithPullRequests>>> GetPlannedItems(
            IReadOnlyList<InterruptionWithPullRequests> interruptions,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<ServerTask, string> store, CancellationToken ct) =>
            {
                List<Planned<InterruptionWithPullRequests>> blocks = [];
                foreach (var interruptionWithPullRequests in interruptions)
                {
                    // SingleAsync expects exactly one server task for the interruption's TaskId.
                    // Zero or several matches fail here, which ends the whole run before any pull
                    // request is checked.
                    var taskName = await store.Query()
                        .Where(st => st.Id == interruptionWithPullRequests.Interruption.TaskId)
                        .Select(t => t.Name)
                        .SingleAsync(ct);

                    blocks.Add(Planned.CreateFutureBlock(interruptionWithPullRequests, "Checking pull requests for task " + taskName, taskLog, taskLogFactory));
                }

                return blocks;
            }, cancellationToken, nameof(GetPlannedItems));
        }

        async Task<List<SpaceGitCredential>> LoadGitCredentials(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IReadOnlyDocumentStore<SpaceGitCredential, string> store, CancellationToken ct) =>
            {
                // Every Git credential in the store is loaded, not only the ones that match the
                // repositories being checked.
                var credentials = await store.Query().ToListAsync(ct);
                return credentials;
            }, cancellationToken, nameof(LoadGitCredentials));
        }

        /// <summary>
        /// Builds a selector over the loaded credentials and keeps the credential from the most
        /// selective match for the repository URI, ignoring the second value of the returned tuple.
        /// The result is null when nothing matches.
        /// </summary>
        GitRepositoryAccessCredential? ResolveMatchingGitCredential(Uri repositoryUri, List<SpaceGitCredential> spaceGitCredentials)
        {
            var selector = gitCredentialSelectorFactory(spaceGitCredentials);
            var (matchCredential, _) = selector.GetMostSelectiveMatchingCredential(repositoryUri);
            return matchCredential;
        }

        /// <summary>
        /// Asks the Git vendor for the current state of one pull request. It runs in its own unit
        /// of work so that the client resolver and converter are resolved per call.
        /// </summary>
        async Task<PullRequestStatus> CheckPullRequestStatus(
            Uri repositoryUri,
            long pullRequestNumber,
            GitRepositoryAccessCredential gitCredential,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IGitVendorPullRequestClientResolver pullRequestClientResolver, IUnrestrictedGitRepositoryCredentialConverter converter, CancellationToken ct) =>
            {
                // The stored credential is converted into the form the vendor client resolver
                // accepts before a client is resolved.
                var credential = converter.Convert(gitCredential);
                var pullRequestClient = await pullRequestClientResolver.TryResolve(repositoryUri, credential, taskLog, ct);

                // If no client can be resolved for the repository, the result is Unknown. That
                // maps to a non-final status, so the interruption is not submitted on this run.
                return pullRequestClient is not null
                    ? await pullRequestClient.GetPullRequestStatus(repositoryUri, pullRequestNumber, ct)
                    : PullRequestStatus.Unknown;
            }, cancellationToken, nameof(CheckPullRequestStatus));
        }

        /// <summary>
        /// Pairs an interruption with its pull request records. These records are the ones mutated
        /// in memory during the check.
        /// </summary>
        record InterruptionWithPullRequests(Interruption Interruption, IReadOnlyList<InterruptionPullRequest> PullRequests);
    }
}
