/*
 * Turns a project-trigger-modified event into at most one analytics event. Build reloads the
 * trigger and then its project, and returns an empty list if either is missing. It records the
 * concrete class names of the trigger's filter and action, and the channel when the action creates
 * a release. For feed filters, GetFeedFilterData reads the project's deployment process, keeps the
 * actions named by the filter's packages, and maps each of their packages to a feed type. That
 * gives two arrays, which Build copies into the event.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Resources.Triggers.Events;
using Octopus.CoreUtilities.Extensions;
using Octopus.Time;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;

public class ProjectTriggerModifiedEventsBuilder : IBuildAnalyticsEvents<ProjectTriggerModifiedEvent, ProjectTriggerModifiedAnalyticsEvent>
{
    readonly IReadOnlyDocumentStore<Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerStore;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
    readonly IReadOnlyDocumentStore<Feed,string> feedStore;
    readonly IClock clock;

    public ProjectTriggerModifiedEventsBuilder(
        IReadOnlyDocumentStore<Model.Projects.ProjectTrigger.ProjectTrigger, string> projectTriggerStore,
        IReadOnlyDocumentStore<Project, string> projectStore,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        IClock clock,
        IReadOnlyDocumentStore<Feed,string> feedStore)
    {
        this.projectTriggerStore = projectTriggerStore;
        this.projectStore = projectStore;
        this.deploymentProcessStore = deploymentProcessStore;
        this.feedStore = feedStore;
        this.clock = clock;
    }

    public async Task<IReadOnlyList<ProjectTriggerModifiedAnalyticsEvent>> Build(ProjectTriggerModifiedEvent source, CancellationToken cancellationToken)
    {
        // The event carries only the trigger id, so the trigger is reloaded from the store. A
        // missing trigger ends the build quietly with no event rather than an error.
        var projectTrigger = await projectTriggerStore.GetOrNullAsync(source.ProjectTriggerId.Value, cancellationToken);
        if (projectTrigger == null)
            return System.Array.Empty<ProjectTriggerModifiedAnalyticsEvent>();

        var project = await projectStore.GetOrNullAsync(projectTrigger.ProjectId.Value, cancellationToken);
        if (project == null)
            return System.Array.Empty<ProjectTriggerModifiedAnalyticsEvent>();

        // ChannelId is only known when the action is a CreateReleaseAction. Any other action type
        // leaves it null in the event.
        var channelId = (projectTrigger.Action as CreateReleaseAction)?.ChannelId;

        // For any filter that is not a FeedFilter, both arrays come back empty and no process or
        // feed is read.
        var (deploymentProcessStepDeploymentActions, packageFeedTypes) = await ProjectTriggerPropertiesBuilder.GetFeedFilterData(projectTrigger, project, deploymentProcessStore, feedStore, cancellationToken);

        // The timestamp is taken from the clock when the event is built, not from the source
        // event. GetType().Name records the runtime subclass of the filter and the action.
        return new ProjectTriggerModifiedAnalyticsEvent[]
        {
            new ProjectTriggerModifiedAnalyticsEvent(
                source.ModifiedBy,
                clock.GetUtcTime(),
                projectTrigger.ProjectTriggerId,
                projectTrigger.ProjectId,
                projectTrigger.Filter.GetType().Name,
                projectTrigger.Action.GetType().Name,
                channelId,
                deploymentProcessStepDeploymentActions,
                packageFeedTypes),
        };
    }
}

/// <summary>
/// Takes the stores as arguments, so it holds no state of its own.
/// </summary>
public static class ProjectTriggerPropertiesBuilder
{
    public static async Task<(string[] DeploymentProcessStepDeploymentActions, string[] PackageFeedTypes)> GetFeedFilterData(Model.Projects.ProjectTrigger.ProjectTrigger projectTrigger,
        Project project,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
        IReadOnlyDocumentStore<Feed,string> feedStore,
        CancellationToken cancellationToken)
    {
        if(projectTrigger.Filter is not FeedFilter feedFilterData)
            return (System.Array.Empty<string>(), System.Array.Empty<string>());

        var actionPackages = feedFilterData.Packages;
        // Git-persisted projects read the process from their default branch. Database-persisted
        // projects read it by an id derived from the project id. Any other settings type throws
        // ArgumentOutOfRangeException.
        var deploymentProcess = project.PersistenceSettings switch
        {
            GitPersistenceSettings gitSettings => await deploymentProcessStore.GetAsync(new DeploymentProcessGitId(project.Id.ToProjectId(), gitSettings.DefaultBranch), cancellationToken),
            DatabasePersistenceSettings => await deploymentProcessStore.GetAsync(DeploymentProcessDatabaseId.DeriveDatabaseIdFromProjectId(project.Id.ToProjectId()), cancellationToken),
            _ => throw new System.ArgumentOutOfRangeException()
        };
        // Keeps an action when some filter package's DeploymentActionSlug value equals the
        // action's Name. A package with no slug gives null and so matches no named action.
        var actions = deploymentProcess.GetAllResolvedActions().Where(action => actionPackages.Any(package => package.DeploymentActionSlug?.Value == action.Name)).ToArray();
        var packages = actions.SelectMany(action => action.Packages).ToArray();
        // Blank ids are dropped and duplicates removed before the store call, so each distinct
        // feed is requested once even when many packages share it.
        var feedIdorNames = packages.Select(package => package.FeedIdOrName.ToString()).Where(id => !string.IsNullOrEmpty(id)).Distinct().AsReadOnly();
        var feeds = await feedStore.TryGetManyAsync(feedIdorNames, cancellationToken);
        var feedLookup = feeds.ToDictionary(feed => feed.Id.ToFeedIdOrName(), feed => feed);

        // One entry per matched action. The feed-type array has one entry per package, so the two
        // arrays can differ in length.
        var actionTypes = actions.Select(action => action.ActionType).ToArray();
        // A package whose feed is not in the lookup is reported as "Unresolved". For example,
        // packages on feeds A, A and a missing B give [A's type, A's type, "Unresolved"].
        var feedTypes = packages.Select(package => feedLookup.TryGetValue(package.FeedIdOrName, out var feed) ? feed.FeedType.ToString() : "Unresolved").ToArray();

        return (actionTypes, feedTypes);
    }
}
