/*
 * Turns a runbook run event into at most one analytics event, and only for completion events.
 * Build first checks the event kind. It then loads the run, its project, its environment, its
 * snapshot and its frozen runbook process, in that order. It stops with an empty list at the first
 * one that is missing. The enabled actions of the process's resolved steps go to
 * ProcessTemplateAnalyticsCollector. Its result is sent with the ids, the event type, the user who
 * started the run and the clock time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Runbooks.Telemetry;
using Octopus.Core.Features.Runbooks.Telemetry.ExtensionMethods;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class RunbookRunCompletedEventsBuilder : IBuildAnalyticsEvents<RunbookRunEventV2, RunbookRunCompletedAnalyticsEvent>
{
    readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
    readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
    readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore;
    readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionStore;
    readonly IClock clock;

    public RunbookRunCompletedEventsBuilder(
        IReadOnlyDocumentStore<RunbookRun, string> runbookRunStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
        IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
        IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentStore,
        IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionStore,
        IClock clock)
    {
        this.runbookRunStore = runbookRunStore;
        this.projectStore = projectStore;
        this.runbookSnapshotStore = runbookSnapshotStore;
        this.runbookProcessStore = runbookProcessStore;
        this.environmentStore = environmentStore;
        this.processTemplateVersionStore = processTemplateVersionStore;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<RunbookRunCompletedAnalyticsEvent>> Build(RunbookRunEventV2 source, CancellationToken cancellationToken)
    {
        // Events that are not completions are dropped before any store is read.
        if (!source.IsRunbookRunCompletionEvent())
            return Array.Empty<RunbookRunCompletedAnalyticsEvent>();

        var runbookRun = await runbookRunStore.GetOrNullAsync(source.RunbookRunId.Value, cancellationToken);
        if (runbookRun == null)
            return Array.Empty<RunbookRunCompletedAnalyticsEvent>();
        // The project, environment, snapshot and process lookups each act as a gate. Any missing
        // record means no event.
        var project = await projectStore.GetOrNullAsync(runbookRun.ProjectId.Value, cancellationToken);
        if (project == null)
            return Array.Empty<RunbookRunCompletedAnalyticsEvent>();
        var environment = await environmentStore.GetOrNullAsync(runbookRun.EnvironmentId.Value, cancellationToken);
        if (environment == null)
            return Array.Empty<RunbookRunCompletedAnalyticsEvent>();
        var runbookSnapshot = await runbookSnapshotStore.GetOrNullAsync(runbookRun.RunbookSnapshotId, cancellationToken);
        if (runbookSnapshot == null)
            return Array.Empty<RunbookRunCompletedAnalyticsEvent>();
        // The process is looked up by the frozen process id stored on the run, wrapped as a
        // database id. This is the process recorded for this run, not a project's current one.
        var runbookProcess = await runbookProcessStore.GetOrNullAsync(new RunbookProcessDatabaseId(runbookRun.FrozenRunbookProcessId), cancellationToken);
        if (runbookProcess == null)
            return Array.Empty<RunbookRunCompletedAnalyticsEvent>();

        // Disabled actions are skipped. The step and action pairs are projected back to bare
        // actions, so only actions reach the collector.
        var processTemplates = await ProcessTemplateAnalyticsCollector.CollectProcessTemplateAnalytics(
            runbookProcess.GetResolvedSteps().SelectMany(step => step.Actions.Where(z => z.Enabled).Select(action => new
                {
                    Step = step,
                    Action = action,
                })).ToList().Select(a => a.Action)
            , processTemplateVersionStore, cancellationToken);

        return new[]
        {
            new RunbookRunCompletedAnalyticsEvent(
                runbookRun.ProjectId.Value.ToProjectId(),
                runbookSnapshot.RunbookId.ToRunbookId(),
                runbookRun.EnvironmentId.Value.ToDeploymentEnvironmentId(),
                source.EventType,
                runbookRun.DeployedById.ToUserId(),
                clock.GetUtcTime(),
                processTemplates)
        };
    }
}
