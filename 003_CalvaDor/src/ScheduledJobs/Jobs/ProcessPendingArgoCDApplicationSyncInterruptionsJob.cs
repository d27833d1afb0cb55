/*
 * Periodically resolves pending Argo CD application sync interruptions, once per cluster, when the
 * feature toggle is on. Trigger loads every pending interruption of that type and handles them one
 * at a time. LoadDataForInterruption joins the interruption's snapshotted commit SHAs with the
 * current application and per-source git state rows, keyed by gateway, application and source
 * index. ProcessInterruption then submits the interruption with result Superseded, Synced or
 * Timeout, checked in that order, or leaves it pending for the next run. GetNextRunTime schedules
 * the following run a configured interval after the current clock time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Model;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs;

public class ProcessPendingArgoCDApplicationSyncInterruptionsJob : IOnePerClusterJob, IRunnableJob
{
    private readonly IDocumentStore<InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId> interruptionArgoCDApplicationSyncStore;
    private readonly IDocumentStore<Interruption, string> interruptionDocumentStore;
    private readonly IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> argoCDApplicationDocumentStore;
    private readonly IReadOnlyDocumentStore<ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId> gitStateStore;
    private readonly IClock clock;
    private readonly ILogger logger;
    private readonly VerifyArgoCDApplicationHealthFeatureToggle featureToggle;
    private readonly IArgoCDApplicationHealthySyncConfiguration configuration;
    /// <summary>
    /// Window after a git state row's last modification during which its source still counts as
    /// pending; ApplicationStatusIsDebounced applies it.
    /// </summary>
    private static readonly TimeSpan GitStateDebounce = TimeSpan.FromSeconds(5);

    public ProcessPendingArgoCDApplicationSyncInterruptionsJob(
        IDocumentStore<Interruption, string> interruptionDocumentStore,
        IDocumentStore<InterruptionArgoCDApplicationSync, InterruptionArgoCDApplicationSyncId> interruptionArgoCDApplicationSyncStore,
        IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> argoCDApplicationDocumentStore,
        IReadOnlyDocumentStore<ArgoCDApplicationSourceGitState, ArgoCDApplicationSourceGitStateId> gitStateStore,
        IClock clock,
        VerifyArgoCDApplicationHealthFeatureToggle featureToggle,
        IArgoCDApplicationHealthySyncConfiguration configuration,
        ILogger logger)
    {
        this.interruptionArgoCDApplicationSyncStore = interruptionArgoCDApplicationSyncStore;
        this.configuration = configuration;
        this.interruptionDocumentStore = interruptionDocumentStore;
        this.argoCDApplicationDocumentStore = argoCDApplicationDocumentStore;
        this.gitStateStore = gitStateStore;
        this.clock = clock;
        this.logger = logger;
        this.featureToggle = featureToggle;
    }

    public DateTimeOffset GetNextRunTime()
    {
        // Measured from the clock at the moment of the call, so runs are spaced by the interval
        // from whenever scheduling is asked for. Example: a call at 10:00:00 with a 30 second
        // interval gives 10:00:30.
        return clock.GetUtcTime().Add(configuration.CheckPendingInterruptionsInterval);
    }

    public async Task Trigger(CancellationToken cancellationToken)
    {
        // When the toggle is off the run does nothing, and interruptions stay pending until a
        // later run finds it on.
        if (!await featureToggle.IsEnabled(cancellationToken))
            return;

        var interruptions = await interruptionDocumentStore.Query()
            .Where(i => i.Status == InterruptionStatus.Pending && i.Type == InterruptionType.ArgoCDApplicationSync)
            .ToListAsync(cancellationToken);

        // Interruptions are processed sequentially; each one's loads and optional update complete
        // before the next one starts.
        foreach (var interruption in interruptions)
            await ProcessInterruption(interruption, cancellationToken);
    }

    private async Task ProcessInterruption(Interruption interruption, CancellationToken cancellationToken)
    {
        var (interruptionApplicationSourceStatuses, actualApplicationSourceStatuses, interruptionData) = await LoadDataForInterruption(interruption, cancellationToken);
        // A missing sync data row means there is nothing to compare, so the interruption is left
        // pending and untouched.
        if (interruptionData == null)
            return;

        // Superseded is checked first, so an interruption whose commit was replaced reports
        // Superseded even if the application is also healthy or past its timeout.
        var (anyApplicationSourcesSupersededByOctopusDeployment, resultMessage) = AnyInterruptionOctopusCommitDoesNotMatchExpectedCommitFromGitState(interruptionApplicationSourceStatuses, actualApplicationSourceStatuses);
        if (anyApplicationSourcesSupersededByOctopusDeployment)
        {
            logger.Information("Verify ArgoCD application healthy interruption ({InterruptionId}) completed due to being superseded", interruption.Id);
            await SubmitInterruption(interruption, "Superseded", resultMessage, cancellationToken);
            return;
        }

        var (allApplicationSourcesAreHealthyAndInSync, pendingApplicationsForLogging) = AllApplicationSourceStatusesAreInSyncAndHealthy(actualApplicationSourceStatuses);
        // Synced is checked before Timeout, so an application that became healthy after the
        // deadline but before this run still reports success.
        if (allApplicationSourcesAreHealthyAndInSync)
        {
            logger.Information("Verify ArgoCD application healthy interruption ({InteruptionId}) completed successfully", interruption.Id);
            await SubmitInterruption(interruption, "Synced", null, cancellationToken);
            return;
        }

        if (InterruptionExpired(interruption, interruptionData))
        {
            logger.Information("Verify ArgoCD application healthy interruption ({InteruptionId}) has been running longer than the configured timeout", interruption.Id);
            resultMessage = $"Verification failed due to the timeout being exceeded ({interruptionData.TimeoutSeconds} seconds)";
            await SubmitInterruption(interruption, "Timeout", resultMessage, cancellationToken);
            return;
        }

        // No result is set, so the interruption stays pending and is evaluated again on the next
        // scheduled run.
        logger.Information("Verify ArgoCD application healthy interruption ({InteruptionId}) still waiting for status to be in sync and healthy for ArgoCD applications - {PendingApplications}",
            interruption.Id,
            pendingApplicationsForLogging);
    }

    private static (bool applicationSourcesSupersededByOctopus, string resultMessage) AnyInterruptionOctopusCommitDoesNotMatchExpectedCommitFromGitState(
        Dictionary<ApplicationSourceKey, InterruptionApplicationSourceSnapshot> interruptionApplicationSourceStatuses,
        Dictionary<ApplicationSourceKey, ApplicationSourceStatus> actualApplicationSourceStatuses)
    {
        // We check if each ApplicationSource Octopus commit SHA stored on the Interruption matches the Octopus commit SHA
        // for the application source stored on the ArgoCD app. If it doesn't, we know that Octopus has made a subsequent commit
        // (ie, deployment) that's superseded this interruption.
        var anyApplicationSourcesSupersededByOctopusDeployment = false;
        var applicationSourcesSupersededByOctopusDeployment = new List<string>();

        foreach (var (interruptionApplicationSourceKey, interruptionApplicationSourceStatus) in interruptionApplicationSourceStatuses)
        {
            // A snapshotted source with no matching git state row cannot be compared and does not
            // count as superseded.
            if (!actualApplicationSourceStatuses.TryGetValue(interruptionApplicationSourceKey, out var actualApplicationSourceStatus))
                continue;

            if (interruptionApplicationSourceStatus.SnapshottedCommitSha != actualApplicationSourceStatus.CurrentlyDeployedCommitSha)
            {
                anyApplicationSourcesSupersededByOctopusDeployment = true;
                // Entries use the application name rather than its id, for example "my-app/Index
                // 0".
                applicationSourcesSupersededByOctopusDeployment.Add($"{actualApplicationSourceStatus.ApplicationName}/Index {interruptionApplicationSourceKey.ApplicationSourceIndex}");
            }
        }

        string? resultMessage = null;

        if (anyApplicationSourcesSupersededByOctopusDeployment)
        {
            // Example with two superseded sources: this header, then a newline and " - app-a/Index
            // 0", then a newline and " - app-b/Index 1".
            resultMessage = "Verification failed because Octopus has made subsequent commits to these Argo CD application sources:";
            foreach (var applicationSource in applicationSourcesSupersededByOctopusDeployment)
                resultMessage += $"{Environment.NewLine} - {applicationSource}";
        }

        return (anyApplicationSourcesSupersededByOctopusDeployment, resultMessage);
    }

    private (bool allApplicationSourcesAreHealthyAndInSync, PendingApplicationsForLogging pendingApplicationsForLogging) AllApplicationSourceStatusesAreInSyncAndHealthy(
        Dictionary<ApplicationSourceKey, ApplicationSourceStatus> applicationSourceStatuses)
    {
        // Even if all statuses are synced and healthy, there is an edge case where Octopus has performed two commits
        // in quick succession to an Argo CD application. There is no guarantee that Argo CD has processed the first commit,
        // and the application has transitioned to "out of sync" yet. Because of this, we check that the git state
        // was last modified more than 5 seconds ago
        var now = clock.GetUtcTime();

        // A source is pending if its git sync, sync or health code is not the expected value, or
        // if its git state changed within the debounce window.
        var pendingApplications = applicationSourceStatuses
            .Where(s =>
            {
                var currentStatus = s.Value;

                if (currentStatus is null)
                    return true;

                return currentStatus.GitSyncStatusCode != ArgoCDGitSyncStatusCode.InSync ||
                       currentStatus.SyncStatusCode != ArgoCDApplicationSyncStatus.Synced ||
                       currentStatus.HealthStatusCode != ArgoCDApplicationHealthStatus.Healthy ||
                       ApplicationStatusIsDebounced(s.Value, now);
            })
            .ToList();

        // Each field lists the pending sources that fail one specific check, so a source can
        // appear in several fields; the same strings feed both the success test below and the log
        // line.
        var pendingApplicationsForLogging = new PendingApplicationsForLogging(
            FormatAsString(pendingApplications, s => s.Value.GitSyncStatusCode != ArgoCDGitSyncStatusCode.InSync),
            FormatAsString(pendingApplications, s => s.Value.SyncStatusCode != ArgoCDApplicationSyncStatus.Synced),
            FormatAsString(pendingApplications, s => s.Value.HealthStatusCode != ArgoCDApplicationHealthStatus.Healthy),
            FormatAsString(pendingApplications, s => ApplicationStatusIsDebounced(s.Value, now)));

        // The result is true when all four lists are empty. If no git state rows were loaded, the
        // dictionary is empty, this returns false, and the interruption stays pending.
        return (applicationSourceStatuses.Count > 0 && pendingApplicationsForLogging.WaitingOnGitState == "" && pendingApplicationsForLogging.WaitingOnSyncState == "" && pendingApplicationsForLogging.WaitingOnHealthState == "" && pendingApplicationsForLogging.WaitingForDebounce == "",
            pendingApplicationsForLogging);
    }

    private static string FormatAsString(List<KeyValuePair<ApplicationSourceKey, ApplicationSourceStatus>> pendingApplicationsSources, Func<KeyValuePair<ApplicationSourceKey, ApplicationSourceStatus>, bool> predicate)
    {
        // Entries read gateway/application/Index-n joined with ", "; no matching sources yields an
        // empty string, which the caller treats as nothing waiting.
        return string.Join(", ", pendingApplicationsSources
            .Where(predicate)
            .Select(s => $"{s.Key.ArgoCDGatewayId}/{s.Key.ArgoCDApplicationId}/Index-{s.Key.ApplicationSourceIndex}"));
    }

    private bool InterruptionExpired(Interruption interruption, InterruptionArgoCDApplicationSync interruptionData)
    {
        // With no timeout set the interruption never expires and waits until it is superseded or
        // synced.
        if (interruptionData.TimeoutSeconds is null)
            return false;

        var currentTime = clock.GetUtcTime();
        // Only a time strictly after the deadline counts as expired. Example: created at 12:00:00
        // with 300 seconds, a run at 12:05:01 times out but one at exactly 12:05:00 does not.
        return interruption.Created.AddSeconds(interruptionData.TimeoutSeconds.Value) < currentTime;
    }

    private async Task SubmitInterruption(Interruption interruption, string result, string? message, CancellationToken cancellationToken)
    {
        // The outcome is recorded in the form values; ArgoCDMessage is left unset for the Synced
        // result, which passes a null message.
        interruption.Form.Values["ArgoCDResult"] = result;

        if (message != null)
            interruption.Form.Values["ArgoCDMessage"] = message;

        // Submit acts on the in-memory interruption; the Update call afterwards is what writes it
        // to the store.
        interruption.Submit();

        await interruptionDocumentStore.Update(interruption, cancellationToken);
    }

    async Task<(Dictionary<ApplicationSourceKey, InterruptionApplicationSourceSnapshot> InterruptionApplicationSourceSnapshots, Dictionary<ApplicationSourceKey, ApplicationSourceStatus> ApplicationSourceStates, InterruptionArgoCDApplicationSync? InterruptionData)> LoadDataForInterruption(Interruption interruption, CancellationToken cancellationToken)
    {
        // SingleOrDefault yields null when the interruption has no sync data row, which the caller
        // uses to skip it.
        var interruptionData = await interruptionArgoCDApplicationSyncStore.Query()
            .Where(a => a.InterruptionId == interruption.Id)
            .SingleOrDefaultAsync(cancellationToken);

        // Empty dictionaries together with null data tell the caller to skip this interruption.
        if (interruptionData is null)
            return ([], [], interruptionData);

        var interruptionApplicationSourceSnapshots = MapInterruptionSnapshots(interruptionData);
        // The same id list filters both the application query and the git state query below.
        var applicationIds = interruptionData.ApplicationSources.Select(i => i.ApplicationId.ToArgoCDApplicationId()).ToList();

        // Only the fields needed for status checks are projected, and the results are keyed by
        // application id so each git state row can look up its application.
        var applications = await argoCDApplicationDocumentStore.Query()
            .Where(x => applicationIds.Contains(x.Id))
            .Select(a => new { Id = a.Id, GatewayId = a.ArgoCDGatewayId, Name = a.Name, SyncStatusCode = a.SyncStatusCode, HealthStatusCode = a.HealthStatusCode })
            .ToDictionaryAsync(a => a.Id, cancellationToken);

        // Each row carries a source index with its own Octopus commit SHA, git sync code and
        // last-modified time.
        var gitStates = await gitStateStore.Query()
            .Where(x => applicationIds.Contains(x.ArgoCDApplicationId))
            .Select(s => new { s.ArgoCDApplicationId, s.ArgoCDApplicationSourceIndex, s.OctopusCommitSha, s.GitSyncStatusCode, s.LastModified })
            .ToListAsync(cancellationToken);

        // Each git state row is combined with its application's sync and health codes, so all
        // sources of one application share those two codes. Keys take the gateway from the
        // application record, and ToDictionary throws if two rows produce the same key.
        var actualApplicationSourceStatuses = gitStates
            .Select(s =>
            {
                var statusFromApplication = applications[s.ArgoCDApplicationId];

                return new ApplicationSourceStatus(
                    new ApplicationSourceKey(statusFromApplication.GatewayId, statusFromApplication.Id, s.ArgoCDApplicationSourceIndex),
                    statusFromApplication.Name,
                    s.OctopusCommitSha,
                    statusFromApplication.SyncStatusCode,
                    statusFromApplication.HealthStatusCode,
                    s.GitSyncStatusCode,
                    s.LastModified);
            })
            .ToDictionary(s => s.Key, s => s);

        return (interruptionApplicationSourceSnapshots, actualApplicationSourceStatuses, interruptionData);
    }

    static Dictionary<ApplicationSourceKey, InterruptionApplicationSourceSnapshot> MapInterruptionSnapshots(InterruptionArgoCDApplicationSync interruptionData)
    {
        // Keys are built from the interruption's stored gateway, application id and index, so a
        // snapshot matches an actual status only when all three equal those from the loaded rows.
        return interruptionData.ApplicationSources
            .Select(s => new InterruptionApplicationSourceSnapshot(new ApplicationSourceKey(s.GatewayId.ToArgoCDGatewayId(), s.ApplicationId.ToArgoCDApplicationId(), s.Index), s.CommitSha))
            .ToDictionary(s => s.Key, s => s);
    }

    private static bool ApplicationStatusIsDebounced(ApplicationSourceStatus applicationSourceStatus, DateTimeOffset currentTime)
    {
        // Example: a row last modified at 10:00:00 has a window ending at 10:00:05; a run at
        // 10:00:03 sees it as debounced and pending, while a run at 10:00:06 does not.
        return applicationSourceStatus.GitStateLastModified.Add(GitStateDebounce) > currentTime;
    }

    /// <summary>
    /// Records give value equality, which lets this key be used directly for dictionary lookups
    /// between snapshots and actual statuses.
    /// </summary>
    private record ApplicationSourceKey(ArgoCDGatewayId ArgoCDGatewayId, ArgoCDApplicationId ArgoCDApplicationId, int ApplicationSourceIndex);
    private record InterruptionApplicationSourceSnapshot(ApplicationSourceKey Key, string SnapshottedCommitSha);
    private record ApplicationSourceStatus(ApplicationSourceKey Key, string ApplicationName, string CurrentlyDeployedCommitSha, ArgoCDApplicationSyncStatus SyncStatusCode, ArgoCDApplicationHealthStatus HealthStatusCode, ArgoCDGitSyncStatusCode GitSyncStatusCode, DateTimeOffset GitStateLastModified);
    private record PendingApplicationsForLogging(string WaitingOnGitState, string WaitingOnSyncState, string WaitingOnHealthState, string WaitingForDebounce);
}
