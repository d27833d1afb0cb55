/*
 * Builds one analytics event for a newly created project trigger. It loads the trigger first and
 * then its project, because the project id comes from the trigger. If either is missing, it
 * returns an empty list. The filter and action are recorded by their runtime class names, and the
 * channel is recorded only for release-creation actions. Feed ids and feed type names come from a
 * shared helper that receives the trigger, the project, and the deployment process and feed
 * stores.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Triggers.Events;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using Octopus.Time;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders
{
    public class
        ProjectTriggerCreatedEventsBuilder : IBuildAnalyticsEvents<ProjectTriggerCreatedEvent,
            ProjectTriggerCreatedAnalyticsEvent>
    {
        private readonly IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        private readonly IReadOnlyDocumentStore<Feed, string> feedStore;
        private readonly IClock clock;

        public ProjectTriggerCreatedEventsBuilder(IReadOnlyDocumentStore<ProjectTrigger, string> projectTriggerStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IReadOnlyDocumentStore<Feed, string> feedStore,
            IClock clock)
        {
            this.projectTriggerStore = projectTriggerStore;
            this.projectStore = projectStore;
            this.deploymentProcessStore = deploymentProcessStore;
            this.feedStore = feedStore;
            this.clock = clock;
        }

        public async Task<IReadOnlyList<ProjectTriggerCreatedAnalyticsEvent>> Build(ProjectTriggerCreatedEvent source, CancellationToken cancellationToken)
        {
            // The trigger id's value is unwrapped to match the store's string key.
            var projectTrigger = await projectTriggerStore.GetOrNullAsync(source.ProjectTriggerId.Value, cancellationToken);
            if (projectTrigger == null)
            {
                return Array.Empty<ProjectTriggerCreatedAnalyticsEvent>();
            }

            var project = await projectStore.GetOrNullAsync(projectTrigger.ProjectId.Value, cancellationToken);
            if (project == null)
            {
                return Array.Empty<ProjectTriggerCreatedAnalyticsEvent>();
            }

            // This is null whenever the trigger's action is anything other than a
            // CreateReleaseAction.
            var channelId = (projectTrigger.Action as CreateReleaseAction)?.ChannelId;

            var (feedIds, feedTypeNames) = await ProjectTriggerPropertiesBuilder.GetFeedFilterData(projectTrigger, project, deploymentProcessStore, feedStore, cancellationToken);

            // GetType().Name reports the concrete class, so a CreateReleaseAction action is
            // recorded as "CreateReleaseAction". The creator comes from the source event, and the
            // time is the clock's time at build.
            return [
                new ProjectTriggerCreatedAnalyticsEvent(source.CreatedBy, clock.GetUtcTime(),
                    projectTrigger.ProjectTriggerId, projectTrigger.ProjectId, projectTrigger.Filter.GetType().Name,
                    projectTrigger.Action.GetType().Name, channelId, feedIds, feedTypeNames)
            ];
        }
    }
}
