/*
 * Turns runbook activity into behavioural analytics events and posts them to Amplitude: creation,
 * manual runs, retries, trigger-initiated runs and run completion. The methods that take a project
 * and runbook read the current user id from the principal provider and stamp each event with the
 * clock's UTC time. Completion events instead come from an injected builder. Every method hands
 * its batch to one private sender, which logs and swallows failures of the post itself.
 * Git-persisted runbooks also report whether their ref matches the project's default branch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Security;
using Octopus.Core.Security.Permissions;
using Octopus.Git;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Git;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Features.Runbooks.Telemetry
{
    public class RunbookTelemetryService : IRunbookTelemetryService
    {
        readonly IAmplitudeAnalyticsService amplitudeAnalyticsService;
        readonly IOctopusPrincipalProvider octopusPrincipalProvider;
        readonly IAccessChecker<Runbook> runbookAccessChecker;
        readonly ILogger logger;
        readonly IClock clock;
        /// <summary>
        /// Turns a single run event into the completion analytics events that
        /// SendRunbookRunCompletedEvent posts.
        /// </summary>
        readonly IBuildAnalyticsEvents<RunbookRunEventV2, RunbookRunCompletedAnalyticsEvent> runbookRunCompletedEventsBuilder;

        public RunbookTelemetryService(
            IAmplitudeAnalyticsService amplitudeAnalyticsService,
            IOctopusPrincipalProvider octopusPrincipalProvider,
            IAccessChecker<Runbook> runbookAccessChecker,
            IClock clock,
            ILogger logger,
            IBuildAnalyticsEvents<RunbookRunEventV2, RunbookRunCompletedAnalyticsEvent> runbookRunCompletedEventsBuilder)
        {
            this.amplitudeAnalyticsService = amplitudeAnalyticsService;
            this.octopusPrincipalProvider = octopusPrincipalProvider;
            this.runbookAccessChecker = runbookAccessChecker;
            this.clock = clock;
            this.logger = logger;
            this.runbookRunCompletedEventsBuilder = runbookRunCompletedEventsBuilder;
        }

        public async Task SendRunbookCreatedEvent(Project project, Runbook runbook, CancellationToken cancellationToken)
        {
            var userId = octopusPrincipalProvider.UserId;
            var isDefaultBranch = GetIsDefaultBranch(project, runbook);

            var analyticsEvent = new RunbookCreatedAnalyticsEvent(
                project.Id.ToProjectId(),
                runbook.Id,
                isDefaultBranch,
                userId,
                clock.GetUtcTime());

            await PostBackendEventsAndCatchAllExceptions([analyticsEvent], cancellationToken);
        }

        public async Task SendRunbookRunEvent(Project project, Runbook runbook, IEnumerable<RunbookRun> runs, CancellationToken cancellationToken)
        {
            var userId = octopusPrincipalProvider.UserId;
            // The role is resolved once for the current user and shared by every event in the
            // batch.
            var userRole = GetCurrentUserRole(runbook);
            var isDefaultBranch = GetIsDefaultBranch(project, runbook);

            // One event is built per run. ToArray evaluates the projection here, so each event's
            // timestamp is read from the clock during this loop. An empty runs sequence still
            // reaches the sender, with an empty array.
            var analyticsEvents = runs.Select(run => new RunbookRunAnalyticsEvent(
                project.Id.ToProjectId(),
                runbook.Id,
                run.EnvironmentId,
                userRole,
                isDefaultBranch,
                userId,
                clock.GetUtcTime())).ToArray();

            await PostBackendEventsAndCatchAllExceptions(analyticsEvents, cancellationToken);
        }

        public async Task SendRunbookRunRetryEvent(Project project, Runbook runbook, RunbookRun run, CancellationToken cancellationToken)
        {
            var userId = octopusPrincipalProvider.UserId;

            // Unlike run events, retry events carry no user role and no default-branch flag.
            var analyticsEvent = new RunbookRetryAnalyticsEvent(
                project.Id.ToProjectId(),
                runbook.Id,
                run.EnvironmentId,
                userId,
                clock.GetUtcTime());

            await PostBackendEventsAndCatchAllExceptions([analyticsEvent], cancellationToken);
        }

        public async Task SendRunbookRunFromTriggerEvent(Project project, Runbook runbook, ProjectTrigger trigger, IEnumerable<RunbookRun> runs, CancellationToken cancellationToken)
        {
            var userId = octopusPrincipalProvider.UserId;

            // This has the same per-run shape as SendRunbookRunEvent with the trigger id added.
            // The trigger id is identical across the batch, and no role or branch flag is sent.
            var analyticsEvents = runs.Select(run => new RunbookRunFromTriggerAnalyticsEvent(
                project.Id.ToProjectId(),
                runbook.Id,
                trigger.Id.ToProjectTriggerId(),
                run.EnvironmentId,
                userId,
                clock.GetUtcTime())).ToArray();

            await PostBackendEventsAndCatchAllExceptions(analyticsEvents, cancellationToken);
        }

        public async Task SendRunbookRunCompletedEvent(RunbookRunEventV2 runbookRunEvent, CancellationToken cancellationToken)
        {
            // The builder is awaited outside the sender's try/catch, so an exception thrown while
            // building reaches the caller instead of being logged.
            var events = await runbookRunCompletedEventsBuilder.Build(runbookRunEvent, cancellationToken);

            await PostBackendEventsAndCatchAllExceptions(events, cancellationToken);
        }

        /// <summary>
        /// A failed post is logged as a warning naming this service and is not rethrown. Because
        /// the catch takes every Exception, a cancellation raised by the post is also logged rather
        /// than propagated.
        /// </summary>
        async Task PostBackendEventsAndCatchAllExceptions(IReadOnlyCollection<BehaviouralAnalyticsEvent> events, CancellationToken cancellationToken)
        {
            try
            {
                await amplitudeAnalyticsService.PostBackendEvents(events, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.Warning(ex, "Failed to send telemetry events to Amplitude from {ServiceName}", nameof(RunbookTelemetryService));
            }
        }

        AnalyticsRunbookUserRole GetCurrentUserRole(Runbook runbook)
        {
            // A user allowed to update the runbook is reported as a producer; anyone denied update
            // is reported as a consumer.
            if (!runbookAccessChecker.CanUpdate(runbook).IsAllowed)
                return AnalyticsRunbookUserRole.Consumer;

            return AnalyticsRunbookUserRole.Producer;
        }

        /// <summary>
        /// This returns a three-state result: null means not applicable, because the runbook id or
        /// the project's persistence settings are not Git-based. Otherwise it returns true or
        /// false.
        /// </summary>
        bool? GetIsDefaultBranch(Project project, Runbook runbook)
        {
            // Only Git-Persisted Runbooks have branches
            if (runbook.Id is not RunbookGitId runbookGitId || project.PersistenceSettings is not GitPersistenceSettings gitPersistenceSettings)
                return null;

            // Both refs are compared by canonical name, ignoring case. For example, a runbook ref
            // of "refs/heads/Main" against a default branch of "refs/heads/main" gives true.
            return runbookGitId.GitRef.ToCanonicalName()
                .Equals(gitPersistenceSettings.DefaultBranch.ToCanonicalName(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
