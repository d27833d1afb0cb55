/*
 * Turns an evaluated Git trigger into a new release for the trigger's project and channel.
 * CreateRelease copies selected deployment settings onto the release and builds release notes from
 * the evaluated sources. When the project is stored in Git, it also pins a commit from the
 * project's own repository. It then hands the release to the release creation factory under the
 * system user. Only after that does it publish release events, store an audit event and send
 * analytics, in that order.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Packages.ReleaseCreation;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Releases.Events;
using Octopus.Core.Resources.Triggers;
using Octopus.Core.Security;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.Logging.ProjectTrigger;
using Octopus.Time;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

public class GitTriggerReleaseCreator
{
    readonly IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore;
    readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;
    readonly IClock clock;
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly IOctopusPrincipalLoader octopusPrincipalLoader;
    readonly IReleaseCreationFactory releaseCreationFactory;
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IMediator mediator;
    readonly IEventStore eventStore;
    readonly IAmplitudeAnalyticsService analyticsService;

    public GitTriggerReleaseCreator(
        IDocumentStore<DeploymentSettings, DeploymentSettingsIdentifier> deploymentSettingsDocumentStore,
        IDocumentStore<Release, ReleaseId> releaseDocumentStore,
        IClock clock,
        IGitRepositoryFactory gitRepositoryFactory,
        IOctopusPrincipalLoader octopusPrincipalLoader,
        IReleaseCreationFactory releaseCreationFactory,
        IOctopusQueryExecutor queryExecutor,
        IMediator mediator,
        IEventStore eventStore,
        IAmplitudeAnalyticsService analyticsService)
    {
        this.deploymentSettingsDocumentStore = deploymentSettingsDocumentStore;
        this.releaseDocumentStore = releaseDocumentStore;
        this.clock = clock;
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.octopusPrincipalLoader = octopusPrincipalLoader;
        this.releaseCreationFactory = releaseCreationFactory;
        this.queryExecutor = queryExecutor;
        this.mediator = mediator;
        this.eventStore = eventStore;
        this.analyticsService = analyticsService;
    }

    /// <summary>
    /// An exception from the settings lookup, commit resolution or release creation propagates
    /// before any event or analytics is produced. The returned object is the same instance passed
    /// to FillAndCreateRelease.
    /// </summary>
    public async Task<Release> CreateRelease(GitTrigger gitTrigger, EvaluatedGitTriggerSource[] evaluatedSources, ITriggerLogs triggerLogs, CancellationToken cancellationToken)
    {
        var taskLog = triggerLogs.GetLogForTrigger(gitTrigger.Trigger);
        taskLog.Verbose($"Creating release for project '{gitTrigger.Project.Name}' in channel '{gitTrigger.Channel.Name}'");

        var projectReference = ProjectReference.FromProjectPath(gitTrigger.Project, gitTrigger.Project.ToProjectPath());
        var deploymentSettings = await deploymentSettingsDocumentStore.GetAsync(projectReference.DeploymentSettingsId, cancellationToken);
        // Only these six settings are copied onto a separate ReleaseDeploymentSettings object;
        // other fields of the stored settings are not carried onto the release here.
        var releaseDeploymentSettings = new ReleaseDeploymentSettings
        {
            ConnectivityPolicy = deploymentSettings.ConnectivityPolicy,
            VersioningStrategy = deploymentSettings.VersioningStrategy,
            DeploymentChangesTemplate = deploymentSettings.DeploymentChangesTemplate,
            DefaultGuidedFailureMode = deploymentSettings.DefaultGuidedFailureMode,
            DefaultToSkipIfAlreadyInstalled = deploymentSettings.DefaultToSkipIfAlreadyInstalled,
            ForcePackageDownload = deploymentSettings.ForcePackageDownload
        };

        // Create new release with a unique release ID
        var newReleaseId = await releaseDocumentStore.AllocateId(cancellationToken);
        // Version is left null here; the log line and the events below read newRelease.Version
        // only after FillAndCreateRelease has worked on this same object. The version control
        // reference is awaited inline, so failing to resolve the default branch stops creation
        // before the factory is called.
        var newRelease = new Release(newReleaseId,
            gitTrigger.Project.SpaceId,
            gitTrigger.Project.Id.ToProjectId(),
            gitTrigger.Channel.Id.ToChannelId(),
            version: null,
            releaseDeploymentSettings: releaseDeploymentSettings,
            releaseCreated: clock.GetLocalTime(),
            releaseNotes: CreateReleaseNote(evaluatedSources, gitTrigger.Trigger, gitTrigger.Channel),
            versionControlReference: await GetReleaseVersionControlReference(gitTrigger.Project, cancellationToken));

        // The release is created as the built-in system user, with an authentication source
        // labelled for Git trigger processing; this principal's id also goes on the V2 created
        // event.
        var userPrincipal = await octopusPrincipalLoader.GetPrincipalForUser(User.SystemUser, AuthenticationSourceDescriptor.None("Processing Git Triggers"), cancellationToken);

        await releaseCreationFactory.FillAndCreateRelease(queryExecutor, projectReference, newRelease, cancellationToken, userPrincipal);

        // Events and analytics come after creation, so they never run for a release the factory
        // failed to create.
        await PublishReleaseCreatedEvents(newRelease, gitTrigger, userPrincipal, cancellationToken);
        await NotifyAnalytics(newRelease, gitTrigger, evaluatedSources, cancellationToken);

        taskLog.Info($"Created release {newRelease.Version} for project '{gitTrigger.Project.Name}' in channel '{gitTrigger.Channel.Name}'");

        return newRelease;
    }

    /// <summary>
    /// Lists every evaluated source, changed or not, one per line after a fixed header, joined with
    /// CRLF. Example: trigger 'Nightly' with repoA on main and repoB on dev gives the header, then
    /// '* repoA: main', then '* repoB: dev'. With no sources the note is just the header and its
    /// trailing CRLF.
    /// </summary>
    static string CreateReleaseNote(EvaluatedGitTriggerSource[] evaluatedSources, ProjectTrigger trigger, Channel channel)
    {
        return
            $"Created by Git trigger '{trigger.Name}', which detected a new commit in the repositories\r\n" +
            string.Join("\r\n", evaluatedSources.Select(source => $"* {source.Source.RepositoryUrl}: {source.Source.Branch}"));
    }

    /// <summary>
    /// Returns null for projects whose persistence settings are not Git, leaving the release
    /// without a version control reference. Otherwise it resolves the project's default branch, not
    /// any trigger source branch, and records both the ref and its commit.
    /// </summary>
    async Task<SnapshotGitReference?> GetReleaseVersionControlReference(Project project,
        CancellationToken cancellationToken)
    {
        if (project.PersistenceSettings is not GitPersistenceSettings settings)
        {
            return null;
        }

        var gitRepository = await gitRepositoryFactory.GetOrCreate(settings, cancellationToken);

        var resolveRefToCommit = await gitRepository.ResolveGitRefOrNull(settings.DefaultBranch.Value, cancellationToken);
        if (resolveRefToCommit == null)
        {
            // Throwing here aborts CreateRelease before any release is created or any event is
            // published.
            throw new Exception($"No commits found for the GitRef '{settings.DefaultBranch}'");
        }

        return new SnapshotGitReference
        {
            GitRef = resolveRefToCommit.Reference.Value, GitCommit = resolveRefToCommit.Target.Value
        };
    }

    async Task PublishReleaseCreatedEvents(Release newRelease, GitTrigger gitTrigger, IOctopusPrincipalInternal octopusPrincipal, CancellationToken cancellationToken)
    {
        // A generic Created release event and a V2 event carrying space, project, version and
        // creating user go out before the audit event is stored.
        await mediator.Publish(new ReleaseEvent(ReleaseEventType.Created, newRelease.Id), cancellationToken);
        await mediator.Publish(new ReleaseCreatedEventV2(newRelease.SpaceId, newRelease.ProjectId, newRelease.Id, newRelease.Version, octopusPrincipal.Id.ToUserId()), cancellationToken);
        // The audit text reads '<project> release <version> was created by Git trigger <trigger>',
        // with each name linked to its id, and the event is attached to the release.
        var newReleaseEvent = Event.Build(EventCategory.ReleaseCreatedByGitTrigger, newRelease.SpaceId)
            .AppendReference(gitTrigger.Project.Name, gitTrigger.Project.Id)
            .Append(" release ")
            .AppendReference(newRelease.Version, newRelease.Id)
            .Append(" was created by Git trigger ")
            .AppendReference(gitTrigger.Trigger.Name, gitTrigger.Trigger.Id)
            .ForModel(newRelease);
        await eventStore.StoreAsync(newReleaseEvent, cancellationToken);
    }

    /// <summary>
    /// Only sources flagged HasChanges contribute, and duplicate action types collapse. Example:
    /// action types X changed, X changed and Y unchanged give just X; if none changed, the event
    /// carries an empty array.
    /// </summary>
    async Task NotifyAnalytics(Release newRelease, GitTrigger gitTrigger, EvaluatedGitTriggerSource[] evaluatedSources, CancellationToken cancellationToken)
    {
        var actionTypes = evaluatedSources
            .Where(s => s.HasChanges)
            .Select(s => s.Source.Action.ActionType)
            .Distinct()
            .ToArray();

        var executedEvent = new GitTriggerActionExecutedAnalyticsEvent(
            clock.GetUtcTime(),
            gitTrigger.Trigger.Id.ToProjectTriggerId(),
            newRelease.Id,
            newRelease.ProjectId,
            TriggerActionType.CreateRelease,
            actionTypes);

        // The single event goes out as a one-element collection, stamped with UTC time, unlike the
        // local time on the release.
        await analyticsService.PostBackendEvents([executedEvent], cancellationToken);
    }
}
