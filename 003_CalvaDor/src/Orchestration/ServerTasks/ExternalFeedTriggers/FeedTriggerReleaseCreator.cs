/*
 * Creates a release for a project when an external feed trigger fires, then announces and records
 * it. CreateRelease reads the project's deployment settings into release settings, pins the
 * default-branch commit for Git-backed projects, allocates an ID and builds the release with a
 * generated note. It then fills and persists the release as the system user, publishes two
 * mediator events and an audit event, and posts one analytics event naming the affected action
 * types and feed types. These steps run in sequence, and the principal loaded before creation is
 * reused for the events.
 */
using System.Linq;
using Octopus.Core.Features.Packages.ReleaseCreation;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Releases.Events;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Security;
using Octopus.Diagnostics;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Orchestration.Logging.ProjectTrigger;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.ExternalFeedTriggers;

/// <summary>
/// Every dependency comes through the primary constructor; the class keeps no other state, so one
/// instance can serve any number of triggers.
/// </summary>
internal class FeedTriggerReleaseCreator(
    IOctopusPrincipalLoader octopusPrincipalLoader,
    IClock clock,
    IReleaseCreationFactory releaseCreationFactory,
    IOctopusQueryExecutor queryExecutor,
    IMediator mediator,
    IEventStore eventStore,
    IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
    IAmplitudeAnalyticsService analyticsService,
    IGitRepositoryFactory gitRepositoryFactory)
{
    /// <summary>
    /// An empty updatedPackages array gives the "first release in channel" note instead of a
    /// package list. feedLookup is used only to name feed types for analytics. The returned release
    /// has already been created and its events published.
    /// </summary>
    public async Task<Release> CreateRelease(FeedTrigger feedTrigger, DeploymentActionPackageVersion[] updatedPackages,
        IReadOnlyDictionary<FeedIdOrName, Feed> feedLookup, CancellationToken cancellationToken)
    {
        // Create a new release
        var project = feedTrigger.Project;
        var channel = feedTrigger.Channel;
        var trigger = feedTrigger.ProjectTrigger;
        // One reference serves both the deployment settings lookup and the release creation call
        // further down.
        var projectReference =
            ProjectReference.FromProjectPath(project, project.ToProjectPath());
        var deploymentSettings = await deploymentSettingsDocumentStore.GetAsync(projectReference.DeploymentSettingsId, cancellationToken);
        // Six values from the project's deployment settings are assigned to the release's own
        // settings object.
        var releaseSettings = new ReleaseDeploymentSettings
        {
            ConnectivityPolicy = deploymentSettings.ConnectivityPolicy,
            VersioningStrategy = deploymentSettings.VersioningStrategy,
            DeploymentChangesTemplate = deploymentSettings.DeploymentChangesTemplate,
            DefaultGuidedFailureMode = deploymentSettings.DefaultGuidedFailureMode,
            DefaultToSkipIfAlreadyInstalled = deploymentSettings.DefaultToSkipIfAlreadyInstalled,
            ForcePackageDownload = deploymentSettings.ForcePackageDownload
        };
        // Null for projects that are not stored in Git, so those releases carry no Git reference.
        var gitReference = await ReleaseVersionControlReference(project, cancellationToken);
        // The ID has to be allocated first because the Release constructor requires it.
        var newReleaseId = await queryExecutor.AllocateIdAsync<Release, ReleaseId>(cancellationToken);
        var release = new Release(newReleaseId, project.SpaceId, project.Id.ToProjectId(), channel.Id.ToChannelId(),
            null, releaseSettings,
            clock.GetLocalTime(), CreateReleaseNote(updatedPackages, trigger, channel), gitReference);
        // The system user, with an authentication source labelled for feed trigger processing, is
        // the actor for creation and for the created event.
        var userPrincipal = await octopusPrincipalLoader.GetPrincipalForUser(User.SystemUser,
            AuthenticationSourceDescriptor.None("Processing Feed Triggers"), cancellationToken);
        // Events and analytics follow this call, so if it throws, nothing is published or audited.
        await releaseCreationFactory.FillAndCreateRelease(queryExecutor, projectReference, release, cancellationToken, userPrincipal);
        // If publishing or analytics throws after this point, the release already exists, yet
        // CreateRelease still fails.
        await PublishReleaseCreatedEvents(release, feedTrigger, userPrincipal, cancellationToken);
        await NotifyAnalytics(release, feedTrigger, updatedPackages, feedLookup, cancellationToken);
        return release;
    }

    /// <summary>
    /// Records the default branch and its current tip commit, so the release is tied to a fixed
    /// commit rather than a moving branch.
    /// </summary>
    async Task<SnapshotGitReference?> ReleaseVersionControlReference(Project project, CancellationToken cancellationToken)
    {
        if (project.PersistenceSettings is not GitPersistenceSettings settings)
            return null;

        var gitRepository = await gitRepositoryFactory.GetOrCreate(settings, cancellationToken);
        // A null tip means the branch has no commits, and the exception below stops release
        // creation entirely.
        var commitHashOfDefaultBranch = (await gitRepository.GetTipOfRef(settings.DefaultBranch, cancellationToken)).Value;
        if (commitHashOfDefaultBranch is null)
            throw new Exception($"No commits found for the GitRef '{settings.DefaultBranch}'");

        return new SnapshotGitReference
        {
            GitRef = settings.DefaultBranch.ToCanonicalName(),
            GitCommit = commitHashOfDefaultBranch
        };
    }

    /// <summary>
    /// With two packages, the result is the header line followed by lines such as "* MyApp version
    /// 1.4.0", all joined with CRLF. With none, it is a single sentence naming the trigger and the
    /// channel. The return type allows null, but both branches return text.
    /// </summary>
    string? CreateReleaseNote(DeploymentActionPackageVersion[] updatedPackages, ProjectTrigger trigger, Channel channel)
    {
        return updatedPackages.Length > 0
            ? $"Created by External Feed trigger '{trigger.Name}', which detected a new version of the following packages\r\n" +
              string.Join("\r\n", updatedPackages.Select(p => $"* {p.PackageVersion.PackageId} version {p.PackageVersion.Version}"))
            : $"Created by External Feed trigger '{trigger.Name}' as the first release of this project in channel '{channel.Name}'.";
    }

    /// <summary>
    /// The two mediator events are published first, in order, and the audit event is stored last.
    /// </summary>
    async Task PublishReleaseCreatedEvents(Release newRelease, FeedTrigger feedTrigger, IOctopusPrincipalInternal octopusPrincipal, CancellationToken cancellationToken)
    {
        await mediator.Publish(new ReleaseEvent(ReleaseEventType.Created, newRelease.Id), cancellationToken);
        var eventV2 = new ReleaseCreatedEventV2(newRelease.SpaceId, newRelease.ProjectId, newRelease.Id, newRelease.Version, octopusPrincipal.Id.ToUserId());
        await mediator.Publish(eventV2, cancellationToken);

        // Produces a message of the form "<project> release <version> was created by external feed
        // trigger <trigger>", with each name linked to its ID.
        var auditEvent = Event
            .Build(EventCategory.Created, newRelease.SpaceId)
            .AppendReference(feedTrigger.Project.Name, feedTrigger.Project.Id).Append(" release ")
            .AppendReference(newRelease.Version, newRelease.Id).Append(" was created by external feed trigger ")
            .AppendReference(feedTrigger.ProjectTrigger.Name, feedTrigger.ProjectTrigger.Id)
            .ForModel(newRelease);
        await eventStore.StoreAsync(auditEvent, cancellationToken);
    }

    async Task NotifyAnalytics(Release newRelease, FeedTrigger feedTrigger, DeploymentActionPackageVersion[] updatedPackages,
        IReadOnlyDictionary<FeedIdOrName, Feed> feedLookup, CancellationToken cancellationToken)
    {
        // Keeps only the enabled, resolved actions in the process that match the deployment action
        // of at least one updated package.
        var executingActions = feedTrigger.DeploymentProcess.GetAllResolvedEnabledActions().Where(action => updatedPackages.Select(p => p.DeploymentAction).Any(action.IsMatch)).ToArray();
        var actionTypes = executingActions.Select(action => action.ActionType).ToArray();
        // The built-in feed is left out, and a feed missing from feedLookup is reported as
        // "unknown". Duplicates are kept, so two packages on one feed give that feed type twice.
        var feedTypes = executingActions.SelectMany(action => action.Packages).Where(pkg => pkg.FeedIdOrName != Feed.BuiltIn.ToFeedIdOrName()).Select(pkg => pkg.FeedIdOrName)
            .Select(feedIdOrName => feedLookup.TryGetValue(feedIdOrName, out var feed)
                ? feed.FeedType.ToString()
                : "unknown").ToArray();

        var analyticsEvent = new FeedTriggerActionExecutedAnalyticsEvent(clock.GetUtcTime(), feedTrigger.ProjectTriggerId, newRelease.Id, newRelease.ProjectId,
            TriggerActionType.CreateRelease, actionTypes, feedTypes);
        // The backend call takes a list, so the single event is wrapped in one.
        await analyticsService.PostBackendEvents(new List<BehaviouralAnalyticsEvent> { analyticsEvent }, cancellationToken);
    }
}
