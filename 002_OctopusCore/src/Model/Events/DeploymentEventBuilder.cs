/*
 * Turns deployment activity into audit-event builders whose message names the deployment, project,
 * release, environment and, when present, the tenant as linked references. BuildEvent maps a
 * lifecycle event type to a category and a verb phrase. It then loads the project, environment and
 * release through the caller's read transaction and assembles the sentence.
 * BuildDeploymentQueuedEvent takes documents the caller has already loaded, picks its wording from
 * the auto and scheduled flags, and returns the builder paired with the deployment as its model.
 */
using System;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.TinyTypes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Events
{
    public class DeploymentEventBuilder
    {
        public static EventBuilder BuildEvent(DeploymentEventType eventType, Deployment deployment, IRawReadQueryExecutor transaction, SpaceId spaceId)
        {
            // The category is resolved before any document is loaded, so an unsupported event type
            // throws without touching the transaction.
            var category = EventCategoryFromEventType(eventType, out var categoryMessage);

            // These three documents supply the names and ids written into the message, so all
            // three are read through the same transaction.
            var project = transaction.LoadRequired<Project>(deployment.ProjectId.Value);
            var environment = transaction.LoadRequired<DeploymentEnvironmentBase>(deployment.EnvironmentId.Value);
            var release = transaction.LoadRequired<Release, ReleaseId>(deployment.ReleaseId);

            // AppendReference adds no padding, so each literal carries its own spaces. For Started
            // the text reads "<deployment name> started for <project> release <version> to
            // <environment>".
            var builder = Event.Build(category, spaceId)
                .AppendReference(deployment.Name, deployment.Id)
                .Append(" " + categoryMessage)
                .Append(" for ")
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(release.Version, release.Id)
                .Append(" to ")
                .AppendReference(environment.Name, environment.Id);

            // The project group is recorded only as a related document and never appears in the
            // message text.
            if (project.ProjectGroupId != null)
            {
                var projectGroup = transaction.LoadRequired<ProjectGroup>(project.ProjectGroupId);
                builder.AlsoRelatesTo(projectGroup.Id);
            }

            // A tenant adds a trailing " for <tenant>" so the tenant is both named and referenced;
            // untenanted deployments end at the environment.
            if (deployment.TenantId != null)
            {
                var tenant = transaction.LoadRequired<Tenant>(deployment.TenantId.Value);
                builder.Append(" for ")
                    .AppendReference(tenant.Name, tenant.Id);
            }

            return builder;
        }

        public static EventBuilder<Deployment> BuildDeploymentQueuedEvent(SpaceId spaceId, Deployment deployment, Project project, Tenant? tenant, Release release, DeploymentEnvironmentBase environment, bool isAutoDeploy, bool isScheduledDeployment, DateTimeOffset queueTime)
        {
            var builder = new EventBuilder(EventCategory.DeploymentQueued, spaceId);
            // isAutoDeploy is checked first, so it wins when both flags are set. For example,
            // auto=true and scheduled=true gives "Automatically deployed ... at <queue time>". The
            // environment reference uses the deployment's EnvironmentId rather than the loaded
            // environment's Id.
            builder
                .Append(isAutoDeploy ? "Automatically deployed " :
                    isScheduledDeployment ? "Scheduled to deploy " : "Deployed ")
                .AppendReference(project.Name, project.Id)
                .Append(" release ")
                .AppendReference(release.Version, release.Id)
                .Append(" to ")
                .AppendReference(environment.Name, deployment.EnvironmentId.Value)
                .Append(isScheduledDeployment || isAutoDeploy ? $" at {queueTime.NormalFormatDateAndTimeWithTimeZone()}" : "");
            if (tenant != null)
                builder.Append(" for ")
                    .AppendReference(tenant.Name, tenant.Id);
            // The deployment itself is not named in this message, so it is attached only as a
            // related document id.
            builder.AlsoRelatesTo(deployment.Id.ToString());
            // The returned wrapper shares this builder, so Build on it produces the event
            // assembled here.
            return builder.ForModel(deployment);
        }

        /// <summary>
        /// Returns the category and, through categoryMessage, the phrase placed after the
        /// deployment name. Any value not listed falls to the default branch and throws.
        /// </summary>
        static EventCategory EventCategoryFromEventType(DeploymentEventType type, out string categoryMessage)
        {
            switch (type)
            {
                case DeploymentEventType.Started:
                    categoryMessage = "started";
                    return Events.EventCategory.DeploymentStarted;
                case DeploymentEventType.Resumed:
                    categoryMessage = "resumed";
                    return Events.EventCategory.DeploymentResumed;
                case DeploymentEventType.Succeeded:
                    categoryMessage = "succeeded";
                    return Events.EventCategory.DeploymentSucceeded;
                case DeploymentEventType.Failed:
                    categoryMessage = "failed";
                    return Events.EventCategory.DeploymentFailed;
                case DeploymentEventType.Canceled:
                    categoryMessage = "canceled";
                    return Events.EventCategory.DeploymentCanceled;
                case DeploymentEventType.ManualInterventionInterruptionRaised:
                    categoryMessage = "requires manual intervention";
                    return Events.EventCategory.ManualInterventionInterruptionRaised;
                case DeploymentEventType.GuidedFailureInterruptionRaised:
                    categoryMessage = "encountered guided failure";
                    return Events.EventCategory.GuidedFailureInterruptionRaised;
                case DeploymentEventType.PullRequestCompletionInterruptionRaised:
                    categoryMessage = "is waiting for pull requests to be merged or closed";
                    return Events.EventCategory.PullRequestCompletionInterruptionRaised;
                case DeploymentEventType.ArgoCDApplicationSyncInterruptionRaised:
                    categoryMessage = "is waiting for Argo CD applications to become synced and healthy";
                    return Events.EventCategory.ArgoCDApplicationSyncInterruptionRaised;
                default:
                    throw new Exception($"Unsupported deployment event type: {type}");
            }
        }
    }
}
