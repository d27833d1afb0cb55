/*
 * Builds audit events for runbook runs. BuildEvent maps a run event type to a category and a verb,
 * loads the run's project, environment, snapshot and optional tenant through the read executor,
 * and writes a message linking them. BuildRunbookRunQueuedEvent does the same from entities the
 * caller has already loaded, with wording that depends on whether the run was scheduled. Both pass
 * the run id to AlsoRelatesTo and finish with ForModel on the run.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Events
{
    public class RunbookRunEventBuilder
    {
        public static EventBuilder<RunbookRun> BuildEvent(
            RunbookRunEventType eventType,
            RunbookRun runbookRun,
            RunbookIdentifier runbookId,
            string runbookName,
            IRawReadQueryExecutor transaction,
            SpaceId spaceId)
        {
            // This is resolved first so an unsupported event type throws before any entity is
            // loaded. categoryMessage is the verb placed after the project reference.
            var category = EventCategoryFromEventType(eventType, out var categoryMessage);
            
            var project = transaction.LoadRequired<Project>(runbookRun.ProjectId.Value);
            
            var environment = transaction.LoadRequired<DeploymentEnvironmentBase>(runbookRun.EnvironmentId.Value);
            
            var runbookSnapshot = transaction.LoadRequired<RunbookSnapshot>(runbookRun.RunbookSnapshotId);
            
            // Message segments in order are: the runbook (linked only for a database id), the
            // snapshot in parentheses, the project followed by the verb, and then the environment.
            // A started run reads roughly as runbook (snapshot) in project started on environment.
            var eventBuilder = Event.Build(category, spaceId)
                .AppendRunbook(runbookName, runbookId)
                .Append(" (").AppendReference(runbookSnapshot.Name, runbookSnapshot.Id).Append(") ")
                .Append("in ").AppendReference(project.Name, project.Id).Append(" " + categoryMessage + " ")
                .Append(" on ").AppendReference(environment.Name, environment.Id);

            // The tenant is optional: it is loaded and appended as a "for" clause only when the
            // run has a TenantId.
            if (runbookRun.TenantId != null)
            {
                var tenant = transaction.LoadRequired<Tenant>(runbookRun.TenantId.Value);
                eventBuilder.Append(" for ").AppendReference(tenant.Name, tenant.Id);
            }

            // Besides the run given to ForModel, the run's id is also passed to AlsoRelatesTo.
            eventBuilder.AlsoRelatesTo(runbookRun.Id);

            return eventBuilder
                .ForModel(runbookRun);
        }
        
        /// <summary>
        /// Performs no reads, since every entity comes from the caller. tenant may be null for a
        /// run without one.
        /// </summary>
        public static EventBuilder<RunbookRun> BuildRunbookRunQueuedEvent(
            SpaceId spaceId,
            Runbook runbook,
            RunbookRun runbookRun,
            Project project,
            Tenant tenant,
            RunbookSnapshot runbookSnapshot,
            DeploymentEnvironmentBase environment,
            bool isScheduledRunbookRun,
            DateTimeOffset queueTime)
        {
            var eventBuilder = new EventBuilder(EventCategory.RunbookRunQueued, spaceId);

            // Manual runs start with "Ran " and scheduled ones with "Scheduled to run ". Only
            // scheduled runs end with " at " plus queueTime formatted with its time zone, while
            // manual runs append an empty string.
            eventBuilder.Append(!isScheduledRunbookRun ? "Ran " : "Scheduled to run ")
                .AppendRunbook(runbook.Name, runbook.Id)
                .Append(" (").AppendReference(runbookSnapshot.Name, runbookSnapshot.Id).Append(") ")
                .Append("in ").AppendReference(project.Name, project.Id)
                .Append(" on ").AppendReference(environment.Name, runbookRun.EnvironmentId.Value)
                .Append(isScheduledRunbookRun ? " at " + queueTime.NormalFormatDateAndTimeWithTimeZone() : "");

            if (tenant != null)
            {
                eventBuilder.Append(" for ").AppendReference(tenant.Name, tenant.Id);
            }

            eventBuilder.AlsoRelatesTo(runbookRun.Id);

            return eventBuilder
                .ForModel(runbookRun);
        }

        /// <summary>
        /// Maps each supported run event type to a category and a verb. The four interruption types
        /// map to the general interruption categories rather than runbook-specific ones, and any
        /// other value throws.
        /// </summary>
        static EventCategory EventCategoryFromEventType(RunbookRunEventType type, out string categoryMessage)
        {
            switch (type)
            {
                case RunbookRunEventType.RunbookRunStarted:
                    categoryMessage = "started";
                    return EventCategory.RunbookRunStarted;
                case RunbookRunEventType.RunbookRunResumed:
                    categoryMessage = "resumed";
                    return EventCategory.RunbookRunResumed;
                case RunbookRunEventType.RunbookRunSucceeded:
                    categoryMessage = "succeeded";
                    return EventCategory.RunbookRunSucceeded;
                case RunbookRunEventType.RunbookRunFailed:
                    categoryMessage = "failed";
                    return EventCategory.RunbookRunFailed;
                case RunbookRunEventType.RunbookRunManualInterventionInterruptionRaised:
                    categoryMessage = "requires manual intervention";
                    return EventCategory.ManualInterventionInterruptionRaised;
                case RunbookRunEventType.RunbookRunGuidedFailureInterruptionRaised:
                    categoryMessage = "encountered guided failure";
                    return EventCategory.GuidedFailureInterruptionRaised;
                case RunbookRunEventType.RunbookRunPullRequestCompletionInterruptionRaised:
                    categoryMessage = "is waiting for pull requests to be merged";
                    return EventCategory.PullRequestCompletionInterruptionRaised;
                case RunbookRunEventType.RunbookRunArgoCDApplicationSyncInterruptionRaised:
                    categoryMessage = "is waiting for Argo CD applications to become healthy";
                    return EventCategory.ArgoCDApplicationSyncInterruptionRaised;
                default:
                    throw new Exception($"Unsupported Runbook Run event type: {type}");
            }
        }
    }
}
