/*
 * Runs one pass over every enabled project Git trigger. It loads each trigger's data, resolves Git
 * references for the triggers that loaded, asks the release coordinator to create releases where
 * required, and then records each trigger's outcome as its latest execution. A log block for each
 * trigger is opened up front and finished once that trigger's execution record is written or fails
 * to be written. Triggers whose data could not be loaded skip reference resolution and release
 * creation, and are recorded as failed with their load error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTriggers.Bff;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.Orchestration.Logging.ProjectTrigger;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers
{
    public class GitTriggerExecutor
    {
        readonly GitTriggerLoader gitTriggerLoader; 
        readonly GitTriggerReferenceResolver gitTriggerSourcesGitReferenceResolver;
        readonly GitTriggerReleaseCoordinator gitTriggerReleaseCoordinator;
        private readonly TriggerTaskLogFactory triggerTaskLogFactory;
        private readonly IDocumentStore<ProjectTriggerExecution, string> projectTriggerExecutionStore;
        private readonly IClock clock;

        public GitTriggerExecutor(
            GitTriggerLoader gitTriggerLoader, 
            GitTriggerReferenceResolver gitTriggerSourcesGitReferenceResolver, 
            GitTriggerReleaseCoordinator gitTriggerReleaseCoordinator, 
            TriggerTaskLogFactory triggerTaskLogFactory, 
            IDocumentStore<ProjectTriggerExecution, string> projectTriggerExecutionStore, 
            IClock clock)
        {
            this.gitTriggerLoader = gitTriggerLoader;
            this.gitTriggerSourcesGitReferenceResolver = gitTriggerSourcesGitReferenceResolver;
            this.gitTriggerReleaseCoordinator = gitTriggerReleaseCoordinator;
            this.triggerTaskLogFactory = triggerTaskLogFactory;
            this.projectTriggerExecutionStore = projectTriggerExecutionStore;
            this.clock = clock;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("GitTriggerExecutor.Execute");
            var allEnabledGitTriggers = await gitTriggerLoader.GetEnabledProjectGitTriggers(cancellationToken);
            
            // ToList gives one fixed list, which both the log-block creation and the first log
            // write enumerate.
            var triggersToLog = allEnabledGitTriggers.ToList();
            
            // The log blocks are disposed when Execute returns, after every execution record below
            // has been written.
            using var triggerLogs = await triggerTaskLogFactory.CreateLogBlocks(triggersToLog, cancellationToken);
            
            triggerLogs.WriteToLogsForTriggers(triggersToLog, (l, trigger) => l.Info($"Processing {trigger.Name}"));
           
            var loadedTriggerData = await gitTriggerLoader.LoadGitTriggerData(allEnabledGitTriggers, triggerLogs, cancellationToken);

            // Each entry's value is a load result. Only the successful ones give a GitTrigger, and
            // only those go on to reference resolution and release creation.
            var gitTriggersThatCouldBeLoaded = loadedTriggerData.Where(r => r.Value.IsSuccess)
                .Select(r => r.Value.Value)
                .ToList();
            // Failed entries keep the whole pair, so both the trigger and its error are available
            // when the failure is recorded below.
            var gitTriggersThatCouldNotBeLoaded = loadedTriggerData.Where(r => !r.Value.IsSuccess).ToList();

            var resolvedGitReferences = await gitTriggerSourcesGitReferenceResolver.CreateResolvedGitReferenceLookup(gitTriggersThatCouldBeLoaded, triggerLogs, cancellationToken);
            var releasesThatCouldBeCreated =
                await gitTriggerReleaseCoordinator.TryCreateReleasesIfRequired(gitTriggersThatCouldBeLoaded, resolvedGitReferences, triggerLogs, cancellationToken);

            // Each pair is a trigger and its release-creation result; the overload below maps
            // success or failure to an execution record.
            foreach (var (gt, result) in releasesThatCouldBeCreated)
            {
                await AddOrUpdateTriggerLatestExecution(gt, result, triggerLogs, cancellationToken);
            }

            foreach (var (gt, result) in gitTriggersThatCouldNotBeLoaded)
            {
                // Load failures are recorded as not run to completion, with no discovered commits
                // and no created release.
                await AddOrUpdateTriggerLatestExecution(gt, false, result.ErrorString, Array.Empty<DiscoveredGitCommit>(), null, triggerLogs, cancellationToken);
            }
        }
        
        /// <summary>
        /// Turns a release-creation result into arguments for the recording overload. On success,
        /// the message says whether a new release was created or the commit matched the previous
        /// release; on failure, the result's error string becomes the message.
        /// </summary>
        private async Task AddOrUpdateTriggerLatestExecution(GitTrigger gitTrigger, GitTriggerReleaseCreationResult result, ITriggerLogs triggerLogs, CancellationToken cancellationToken)
        {
            if (result.IsSuccess)
            {
                var createdRelease = result.Value.Release;
                // Sources without a resolved Git reference yield null and are filtered out. Only
                // sources that have a reference produce a commit of repository URL, reference and
                // target, and ToArray in the overload below materialises this lazy sequence.
                var commitDetails = result.Value.EvaluatedSources.Select(source => source.GitReference switch
                    {
                        null => null,
                        _ => new DiscoveredGitCommit(source.Source.RepositoryUrl, source.GitReference.Reference.Value, source.GitReference.Target.Value)
                    })
                    .Where(commit => commit != null)
                    .Select(commit => commit!);
                await AddOrUpdateTriggerLatestExecution(gitTrigger.Trigger, true, createdRelease != null ?  "New commits have been pushed" : "Commit matches previous release", commitDetails, createdRelease, triggerLogs, cancellationToken);
            }
            else
            {
                await AddOrUpdateTriggerLatestExecution(gitTrigger.Trigger, false, result.ErrorString, Array.Empty<DiscoveredGitCommit>(), null, triggerLogs, cancellationToken);
            }
        }
        

        /// <summary>
        /// Loads or creates the trigger's execution record, appends a new execution to it, and
        /// stores it. Any exception is caught and logged for that trigger rather than thrown, so
        /// the caller's loops go on to the remaining triggers. The trigger's log block is finished
        /// in both paths.
        /// </summary>
        private async Task AddOrUpdateTriggerLatestExecution(
            ProjectTrigger gitTrigger, 
            bool ranToCompletion, 
            string latestExecutionMessage,
            IEnumerable<DiscoveredGitCommit> discoveredCommits,
            Core.Model.Projects.Release? createdRelease,
            ITriggerLogs triggerLogs,
            CancellationToken cancellationToken)
        {
            try
            {
                var existingExecutionForTrigger = await projectTriggerExecutionStore.TryGetLatestByProjectTriggerId(gitTrigger.Id.ToProjectTriggerId(), cancellationToken);
                var isFirstExecution = existingExecutionForTrigger == null;

                ReleaseId? latestCreatedReleaseId = null;
                
                // The previous last-created release id is carried forward only when the stored
                // detail is Git-trigger detail; otherwise it stays null.
                if (existingExecutionForTrigger is { Detail: GitTriggerExecutionDetail existingGitTriggerExecutionDetail })
                {
                    latestCreatedReleaseId = existingGitTriggerExecutionDetail.LastCreatedReleaseId;
                }
                
                var triggerExecution = existingExecutionForTrigger ?? new ProjectTriggerExecution(
                    await projectTriggerExecutionStore.AllocateId(cancellationToken),
                    gitTrigger.SpaceId,
                    gitTrigger.ProjectId,
                    gitTrigger.Id.ToProjectTriggerId());
                // If this run created no release, the earlier release id is kept, so the last
                // created release survives runs where the commit matched.
                var gitTriggerExecutionDetail = new GitTriggerExecutionDetail()
                {
                    DiscoveredCommits = discoveredCommits.ToArray(),
                    LastCreatedReleaseId = createdRelease?.Id ?? latestCreatedReleaseId
                };
                
                // A successful run that creates a release with no earlier release id recorded gets
                // "Created by the trigger as the first release" in place of "New commits have been
                // pushed".
                if (ranToCompletion && latestCreatedReleaseId == null && createdRelease != null)
                {
                    latestExecutionMessage = "Created by the trigger as the first release";
                }
                
                triggerExecution.RecordNewExecution(
                    clock.GetUtcTime(),
                    ranToCompletion, 
                    latestExecutionMessage,
                    createdRelease != null,
                    gitTriggerExecutionDetail);

                // isFirstExecution was captured before the record was built, so a newly allocated
                // record is added and an existing one is updated.
                if (isFirstExecution)
                {
                    await projectTriggerExecutionStore.Add(triggerExecution, cancellationToken);
                }
                else
                {
                    await projectTriggerExecutionStore.Update(triggerExecution, cancellationToken);
                }
                triggerLogs.Finish(gitTrigger);
            }
            catch (Exception e)
            {
                triggerLogs.GetLogForTrigger(gitTrigger).Error($"Error updating last execution data for {gitTrigger.Name}: {e.Message}");
                triggerLogs.Finish(gitTrigger);
            }
        }
    }
}
