/*
 * Reacts to a release-created event by making sure an ephemeral environment exists for the
 * release's Git branch, then deploying that release into it. Handle first runs a chain of guards:
 * the feature toggle, a release that exists and has no unresolved defect, an ephemeral-environment
 * channel and an acceptable lifecycle. It then requires a Git-backed project and a version control
 * reference. The environment is found or created in one unit of work, and the deployment is
 * created in a second, separate one. A repeated event for the same release reuses the environment
 * and skips deploying if a deployment with a task already exists.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Git;
using Octopus.Core.Features.EphemeralEnvironments;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources.Releases.Events;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Git;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Communications.EphemeralEnvironments.Rules.WhenAReleaseIsCreated;

/// <summary>
/// Receives ReleaseCreatedEventV2 through IEventuallyHandleEvent; every collaborator is injected
/// and held read-only, so no state carries over between events.
/// </summary>
public class TriggerDeploymentToEphemeralEnvironment : IEventuallyHandleEvent<ReleaseCreatedEventV2>
{
    readonly ILogger logger;
    /// <summary>
    /// The release and project stores are opened with full permissions and an explicit space
    /// partition taken from the event, so every lookup is scoped to e.SpaceId.
    /// </summary>
    readonly IDocumentStore<Core.Model.Projects.Release, ReleaseId> releaseDocumentStore;
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    readonly IReadOnlyDocumentStore<LifecycleBase, string> lifecycleDocumentStore;
    readonly EphemeralEnvironmentsFeatureToggle ephemeralEnvironmentsFeatureToggle;
    readonly IDocumentStore<User, UserId> userDocumentStore;
    /// <summary>
    /// Derives environment slugs scoped to the static deployment environments of one space.
    /// </summary>
    readonly ISlugProvider<StaticDeploymentEnvironment, string> slugProvider;
    /// <summary>
    /// Used here only to allocate deployment ids.
    /// </summary>
    readonly IDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
    readonly IClock clock;
    readonly ILifecycleProgressionEvaluator progressionEvaluator;
    readonly ILifecycleService lifecycleService;
    readonly IDeploymentSummaryService deploymentSummaryService;
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public TriggerDeploymentToEphemeralEnvironment(
        ILogger logger,
        IDocumentStore<Core.Model.Projects.Release, ReleaseId> releaseDocumentStore,
        IDocumentStore<Project, string> projectDocumentStore,
        IDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        IReadOnlyDocumentStore<LifecycleBase, string> lifecycleDocumentStore,
        EphemeralEnvironmentsFeatureToggle ephemeralEnvironmentsFeatureToggle,
        IDocumentStore<User, UserId> userDocumentStore,
        ISlugProvider<StaticDeploymentEnvironment, string> slugProvider,
        IDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
        IClock clock,
        ILifecycleProgressionEvaluator progressionEvaluator,
        ILifecycleService lifecycleService,
        IDeploymentSummaryService deploymentSummaryService,
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.logger = logger;
        this.releaseDocumentStore = releaseDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.environmentDocumentStore = environmentDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.lifecycleDocumentStore = lifecycleDocumentStore;
        this.ephemeralEnvironmentsFeatureToggle = ephemeralEnvironmentsFeatureToggle;
        this.userDocumentStore = userDocumentStore;
        this.slugProvider = slugProvider;
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.clock = clock;
        this.progressionEvaluator = progressionEvaluator;
        this.lifecycleService = lifecycleService;
        this.deploymentSummaryService = deploymentSummaryService;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    /// <summary>
    /// Any guard that fails returns quietly, but a non-Git project or a release without a version
    /// control reference throws instead.
    /// </summary>
    public async Task Handle(ReleaseCreatedEventV2 e, CancellationToken cancellationToken)
    {
        // Checked before any store is read, so a disabled feature costs no database work.
        if (!await ephemeralEnvironmentsFeatureToggle.IsEnabled(cancellationToken))
            return;

        var release = await releaseDocumentStore
            .AsUserWithAllPermissions()
            .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(e.SpaceId))
            .GetOrNullAsync(e.ReleaseId, cancellationToken);
        
        // A missing release or one with an unresolved defect ends handling without creating
        // anything.
        if (release == null || release.HasUnresolvedDefect())
            return;
        
        // The project may come back null; the persistence check below turns a null project into an
        // exception.
        var project = await projectDocumentStore
            .AsUserWithAllPermissions()
            .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(e.SpaceId))
            .GetOrNullAsync(release.ProjectId.Value, cancellationToken);

        var channel = await channelDocumentStore
            .GetOrNull(release.ChannelId.Value, QueryOptions.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(e.SpaceId)), cancellationToken);
        
        // Only channels that report themselves as ephemeral-environment channels go on.
        if (channel == null || !channel.IsEphemeralEnvironmentChannel())
            return;

        // A channel with no lifecycle id skips this check; otherwise a missing lifecycle, or one
        // that is an EphemeralEnvironmentLifecycle, stops handling.
        if (channel.LifecycleId != null)
        {
            var lifecycle = await lifecycleDocumentStore.GetOrNullAsync(channel.LifecycleId.Value, cancellationToken);
            if (lifecycle == null || lifecycle is EphemeralEnvironmentLifecycle)
                return;
        }

        // The pattern test is false for a null project, so both a null and a non-Git project reach
        // the throw.
        if (project?.PersistenceSettings is not GitPersistenceSettings)
        {
            throw new Exception("Only Git projects are supported for ephemeral environments");
        }
        
        if (release.VersionControlReference == null)
        {
            throw new Exception("Release must contain a branch name to deploy to an ephemeral environment");
        }
        
        // The Git ref becomes a branch short name, which is sanitized into the environment name;
        // that name is also the lookup key in CreateEphemeralEnvironment.
        var branchName = release.VersionControlReference.GitRef.ToGitBranch().ToShortName();
        var ephemeralEnvironmentName = EphemeralEnvironmentHelpers.SanitizeBranchName(branchName);

        // May be null, in which case DeployToEphemeralEnvironment falls back to User.SystemUser.
        var user = await userDocumentStore.GetOrNullAsync(e.CreatedBy, cancellationToken);
        
        // Commit this transaction before deploying so that the deployment client can see the deployment created
        var ephemeralEnvironment = await CreateEphemeralEnvironment(release, ephemeralEnvironmentName, cancellationToken);
        // Runs only if environment creation returned, because any exception from it ends Handle
        // first.
        await DeployToEphemeralEnvironment(project, release, ephemeralEnvironment, user, cancellationToken);
    }

    /// <summary>
    /// Returns an existing ephemeral environment with the same name, or creates and adds a new one
    /// under a parent environment; the query executor and deployment factory handed to the lambda
    /// are not used.
    /// </summary>
    async Task<EphemeralDeploymentEnvironment> CreateEphemeralEnvironment(
        Core.Model.Projects.Release release, string ephemeralEnvironmentName, CancellationToken cancellationToken)
    {
        return await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDeploymentFactory, IDocumentStore<DeploymentEnvironmentBase, string>,
                IDocumentStore<ParentDeploymentEnvironment, string>, EphemeralDeploymentEnvironment>(
            async (deployTransaction, deploymentFactory, ephemeralEnvironmentDocumentStore, environmentDocumentStore, ct) =>
            {
                // search from the ephemeral environment store rather than the SpaceEnvironments already loaded onto the release (as the new EE may have a higher param set version 
                // and not be included on the release
                var ephemeralEnvironments = await ephemeralEnvironmentDocumentStore
                    .AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(release.SpaceId))
                    .AsReadOnly()
                    .WithFullTableCache()
                    .Query()
                    .ToListAsync(cancellationToken);

                // The query covers every environment type, and names match ignoring case, so
                // "Feature-X" finds an environment named "feature-x".
                var existingEphemeralEnvironment = ephemeralEnvironments.FirstOrDefault(env => string.Equals(env.Name, ephemeralEnvironmentName, StringComparison.OrdinalIgnoreCase));
                                
                // Reusing the match makes later releases from the same branch share one
                // environment.
                if (existingEphemeralEnvironment is EphemeralDeploymentEnvironment eph)
                    return eph;
                
                // A name match that is not ephemeral cannot be reused, so creation fails rather
                // than making a duplicate name.
                if (existingEphemeralEnvironment is not null)
                    throw new InvalidOperationException($"An environment with the name '{ephemeralEnvironmentName}' already exists. Please use a different branch name.");

                // Ephemeral environments must belong to a branch parent environment
                var parentEnvironment = await environmentDocumentStore
                    .AsUserWithAllPermissions()
                    .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(release.SpaceId))
                    .AsReadOnly()
                    .Query()
                    .FirstOrDefaultAsync(env => env.Name.StartsWith("[parent]"), cancellationToken);
                
                // With no environment whose name starts with "[parent]", creation throws, so
                // parentEnvironment is non-null past this point.
                var parentEnvironmentId = parentEnvironment?.Id;
                if (parentEnvironmentId == null)
                    throw new InvalidOperationException($"No parent environment is configured for the ephemeral environment channel in project '{release.ProjectId}' within space '{release.SpaceId}'");

                // The id is allocated before construction because the environment takes it in its
                // constructor.
                var ephemeralEnvironmentId = await ephemeralEnvironmentDocumentStore.AllocateId(cancellationToken);
                // The slug comes from the full Git ref, not the sanitized name; the null-forgiving
                // operator relies on the VersionControlReference check in Handle.
                var slug = await slugProvider.DeriveSlugFromName(release.VersionControlReference!.GitRef, SlugScoping.ForSpace<StaticDeploymentEnvironment>(release.SpaceId), cancellationToken);
                
                var ephemeralEnvironment = new EphemeralDeploymentEnvironment(
                    release.SpaceId,
                    ephemeralEnvironmentId.ToDeploymentEnvironmentId(),
                    parentEnvironment!,
                    ephemeralEnvironmentName,
                    slug,
                    clock.GetUtcTime());

                // int.MaxValue places the new environment after any environment with a lower sort
                // order.
                ephemeralEnvironment.ChangeSortOrder(int.MaxValue);

                // Added inside this unit of work, so it is persisted before the separate deploy
                // unit of work starts.
                await ephemeralEnvironmentDocumentStore.Add(ephemeralEnvironment, cancellationToken);

                return ephemeralEnvironment;
            }, cancellationToken, "CreateEphemeralEnvironment");
    }

    /// <summary>
    /// Creates at most one deployment per release and environment.
    /// DeploymentCreationFailedException is logged and swallowed; any other exception propagates to
    /// Handle.
    /// </summary>
    async Task DeployToEphemeralEnvironment(
        Project project, Core.Model.Projects.Release release, EphemeralDeploymentEnvironment ephemeralEnvironment, User? user,
        CancellationToken cancellationToken)
    {
        try
        {
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDeploymentFactory, IDocumentStore<StaticDeploymentEnvironment, string>>(
                async (deployTransaction, deploymentFactory, environmentDocumentStore, ct) =>
                {
                    // Only deployments of this release that already have a task id count as
                    // existing.
                    var deploymentsForRelease = deployTransaction.AsUserWithAllPermissions()
                        .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(release.SpaceId))
                        .Query<Deployment>()
                        .Where(d => d.ReleaseId == release.Id && d.TaskId != null);

                    // For example, a second event for the same release finds the deployment with a
                    // task made the first time into this environment and returns without creating
                    // another.
                    var existingDeployment = await deploymentsForRelease.FirstOrDefaultAsync(d => d.EnvironmentId == ephemeralEnvironment.Id.ToDeploymentEnvironmentId(), cancellationToken);
                    if (existingDeployment is not null)
                        return;

                    // The id comes from the injected deployment store, not from a store supplied
                    // by the unit of work.
                    var deploymentId = await deploymentDocumentStore.AllocateId(cancellationToken);
                    var deployment = new Deployment(deploymentId, project, release, ephemeralEnvironment, null);

                    // A null user becomes User.SystemUser; the remaining null and false arguments
                    // are passed through unchanged.
                    await deploymentFactory.CreateDeployment(deployTransaction,
                        deployment,
                        user ?? User.SystemUser,
                        clock.GetUtcTime(),
                        null,
                        progressionEvaluator,
                        lifecycleService,
                        deploymentSummaryService,
                        null,
                        new DefaultPromptedVariableValueProvider(),
                        false,
                        null,
                        cancellationToken);
                }, cancellationToken, "DeployToEphemeralEnvironment");
        }
        catch (DeploymentCreationFailedException ex)
        {
            // Only a warning is logged, and the environment created earlier stays in place even
            // though no deployment was made.
            logger.Warning(ex, "Could not create deployment for release {ReleaseName} into ephemeral environment {EnvironmentName}", release.Name, ephemeralEnvironment.Name);
        }
    }
}
