/*
 * Starts automatic deployments of a release after a deployment succeeds or a release is created.
 * Both public entry points load the release and the user to act as, then choose a path by
 * lifecycle type. Ephemeral environment lifecycles fetch or create one environment and deploy to
 * it once. Phased lifecycles are evaluated per applicable tenant, with null meaning untenanted, to
 * find the next environments that promote automatically. Each deployment goes through
 * DeployImmediately, which runs one at a time within the process via a static semaphore, skips
 * work already started, creates the deployment in one unit of work and wakes the server task
 * queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.EphemeralEnvironments;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Time;
using Octopus.TinyTypes;
using Serilog;

namespace CalvaDor.Communications.Lifecycles;

public class LifecycleEvaluator : ILifecycleEvaluator
{
    const Tenant? UntenantedTenant = null;
    /// <summary>
    /// Display label used in log text and in the trigger message whenever a deployment or candidate
    /// has no tenant.
    /// </summary>
    const string Untenanted = "Untenanted";

    /// <summary>
    /// Shared by every instance because it is static, with a single slot, so only one
    /// DeployImmediately call at a time runs its duplicate check and deployment creation in this
    /// process; the slot is held for the whole unit of work.
    /// </summary>
    static readonly SemaphoreSlim OnlyOneTriggerAtATime = new(1, 1);

    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    readonly ILifecycleProgressionEvaluator progressionEvaluator;
    readonly ILifecycleService lifecycleService;
    readonly IDeploymentSummaryService deploymentSummaryService;
    readonly IBlockingThreadCoordinator blockingThreadCoordinator;
    readonly TagTesterFactory tagTesterFactory;
    readonly IOctopusQueryExecutor queryExecutor;
    readonly IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> staticEnvironmentDocumentStore;
    readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;
    readonly IDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    readonly IDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
    readonly IDocumentStore<User, UserId> userDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly ILifecycleAutomaticPromotionEvaluator lifecycleAutomaticPromotionEvaluator;
    readonly IClock clock;
    readonly IEphemeralEnvironmentCreator ephemeralEnvironmentCreator;

    public LifecycleEvaluator(
        IUnitOfWorkExecutor unitOfWorkExecutor,
        ILifecycleProgressionEvaluator progressionEvaluator,
        ILifecycleService lifecycleService,
        IDeploymentSummaryService deploymentSummaryService,
        IBlockingThreadCoordinator blockingThreadCoordinator,
        TagTesterFactory tagTesterFactory,
        IOctopusQueryExecutor queryExecutor,
        IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore,
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> staticEnvironmentDocumentStore,
        IDocumentStore<Release, ReleaseId> releaseDocumentStore,
        IDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        IDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
        IDocumentStore<User, UserId> userDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        ILifecycleAutomaticPromotionEvaluator lifecycleAutomaticPromotionEvaluator,
        IClock clock,
        IEphemeralEnvironmentCreator ephemeralEnvironmentCreator
    )
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
        this.progressionEvaluator = progressionEvaluator;
        this.lifecycleService = lifecycleService;
        this.deploymentSummaryService = deploymentSummaryService;
        this.blockingThreadCoordinator = blockingThreadCoordinator;
        this.tagTesterFactory = tagTesterFactory;
        this.queryExecutor = queryExecutor;
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.staticEnvironmentDocumentStore = staticEnvironmentDocumentStore;
        this.releaseDocumentStore = releaseDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.deploymentDocumentStore = deploymentDocumentStore;
        this.userDocumentStore = userDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.lifecycleAutomaticPromotionEvaluator = lifecycleAutomaticPromotionEvaluator;
        this.clock = clock;
        this.ephemeralEnvironmentCreator = ephemeralEnvironmentCreator;
    }

    /// <summary>
    /// Builds a human-readable trigger message from the succeeded deployment and passes it to the
    /// progression path only, so a release on an ephemeral environment lifecycle gets no follow-up
    /// deployments here, because that path returns for non-phased lifecycles. A deleted deployment
    /// ends processing early, while a deleted environment or tenant only changes the wording of the
    /// message.
    /// </summary>
    public async Task EvaluateAutoDeploymentsOnDeploymentSucceeded(SpaceId spaceId, DeploymentId deploymentId, ILogger logger, CancellationToken cancellationToken)
    {
        var deployment = await deploymentDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(deploymentId, cancellationToken);
        if (deployment == null)
        {
            logger.Information("Processing Deployment Succeeded event for deployment {DeploymentId}; however, the deployment has been deleted. Skipping.", deploymentId);
            return;
        }

        // The null-forgiving operator assumes every stored deployment has an environment id; only
        // the loaded environment itself may be missing.
        var environment = await deploymentEnvironmentDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(deployment.EnvironmentId!.Value, cancellationToken);
        var environmentName = environment?.Name ?? "(recently-deleted environment)";

        string tenantName;
        if (deployment.TenantId != null)
        {
            // The tenant is needed only for its name in the trigger message, e.g. "for tenant
            // Untenanted" when the deployment had no tenant.
            var tenant = await tenantDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(deployment.TenantId.Value, cancellationToken);
            tenantName = tenant?.Name ?? "(recently-deleted tenant)";
        }
        else
        {
            tenantName = Untenanted;
        }

        // Unlike the deployment above, the release is loaded with no null check, so the code
        // relies on it still existing.
        var release = await releaseDocumentStore.AsUserWithAllPermissions()
            .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId))
            .GetAsync(deployment.ReleaseId, cancellationToken);

        // The user is matched by the DeployedBy username; if several match, the first is taken,
        // and if none match, user stays null and DeployImmediately falls back to the system user.
        var user = (await queryExecutor
                .Query<User>()
                .Where(u => u.Username == deployment.DeployedBy)
                .ToListAsync(cancellationToken)
            )
            .FirstOrDefault();

        await EvaluateAutoDeploymentsForProgressionLifecycle(spaceId,
            release,
            $"A deployment succeeded to the environment {environmentName} for tenant {tenantName}",
            logger,
            cancellationToken,
            user);
    }

    /// <summary>
    /// Release creation is the only trigger that can reach the ephemeral path; any other lifecycle
    /// type goes to the progression path, which itself returns early unless the lifecycle is
    /// phased.
    /// </summary>
    public async Task EvaluateAutoDeploymentsOnReleaseCreated(SpaceId spaceId, ReleaseId releaseId, UserId userId, ILogger logger, CancellationToken cancellationToken)
    {
        // May be null if the user no longer exists, in which case deployments are created as the
        // system user.
        var user = await userDocumentStore.GetOrNullAsync(userId, cancellationToken);
        var release = await releaseDocumentStore.AsUserWithAllPermissions()
            .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId))
            .GetAsync(releaseId, cancellationToken);

        if (await lifecycleService.GetLifecycleBaseAsUserWithAllPermissions(release, cancellationToken) is EphemeralEnvironmentLifecycle lifecycle)
        {
            await EvaluateAutoDeploymentsForEphemeralEnvironmentLifecycle(release, lifecycle, logger, cancellationToken, user);
        }
        else
        {
            await EvaluateAutoDeploymentsForProgressionLifecycle(spaceId, release, "A new release was created", logger, cancellationToken, user);
        }
    }

    /// <summary>
    /// Deploys the release, untenanted, to the ephemeral environment for its project and channel,
    /// creating that environment first if needed. A deployment creation failure is recorded as an
    /// event instead of being rethrown; any other exception propagates to the caller.
    /// </summary>
    async Task EvaluateAutoDeploymentsForEphemeralEnvironmentLifecycle(
        Release release,
        EphemeralEnvironmentLifecycle lifecycle,
        ILogger logger,
        CancellationToken cancellationToken,
        User? user = null)
    {
        // StartActivity returns null when nothing is listening, which is why every tag call uses
        // the null-conditional operator.
        using var activity = ActivitySources.Default.StartActivity("LifecycleEvaluator.EvaluateAutoDeploymentsForEphemeralEnvironmentLifecycle");

        activity?.AddTag("octopus.project_id", release.ProjectId);
        activity?.AddTag("octopus.release_id", release.Id);

        // A missing project is treated as fatal for this path because the environment lookup and
        // the deployment both need it.
        var project = await projectDocumentStore
                          .AsUserWithAllPermissions()
                          .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(release.SpaceId))
                          .GetOrNullAsync(release.ProjectId!.Value, cancellationToken)
                      ?? throw new Exception("Cannot access project on the release");

        var channel = await channelDocumentStore.Get(release.ChannelId!.Value, QueryOptions.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(release.SpaceId)), cancellationToken);
        // Returns before GetOrCreateEphemeralEnvironment, so a channel that opts out never gets an
        // environment created as a side effect.
        if (channel.AutomaticEphemeralEnvironmentDeployments == false)
        {
            logger.Information("The channel {ChannelName} is configured to not automatically deploy to ephemeral environments. Skipping automatic deployment.", channel.Name);
            return;
        }

        // The environment must exist before deploying, since DeployImmediately needs its id and
        // space for both the duplicate check and the new deployment.
        var ephemeralEnvironment = await ephemeralEnvironmentCreator.GetOrCreateEphemeralEnvironment(release, project, channel, lifecycle, cancellationToken);

        activity?.AddTag("octopus.environment_id", ephemeralEnvironment.Id);

        logger.Information("Automatically deploying release {ReleaseVersion} for {ProjectName} to Ephemeral Environment {EnvironmentName}.",
            release.Version,
            project.Name,
            ephemeralEnvironment.Name);

        using (var createDeploymentActivity = ActivitySources.Default.StartActivity("LifecycleEvaluator.EvaluateAutoDeploymentsForEphemeralEnvironmentLifecycle.DeployImmediately"))
        {
            createDeploymentActivity?.AddTag("octopus.project_id", release.ProjectId);
            createDeploymentActivity?.AddTag("octopus.environment_id", ephemeralEnvironment.Id);
            createDeploymentActivity?.AddTag("octopus.release_id", release.Id);
            try
            {
                // The tenant argument is null, so ephemeral deployments are always untenanted.
                await DeployImmediately(ephemeralEnvironment, project, release, user, null, logger, cancellationToken);
            }
            catch (DeploymentCreationFailedException deploymentCreationException)
            {
                // DeployImmediately has already logged the failure; storing the event is best
                // effort, and a failure to store it is only logged, so neither exception reaches
                // the caller.
                try
                {
                    await StoreEphemeralEnvironmentDeploymentCreationFailedEvent(release, project, ephemeralEnvironment, deploymentCreationException, cancellationToken);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Failed to store EphemeralEnvironmentAutomaticDeploymentCreationFailed event");
                }
            }
        }
    }

    /// <summary>
    /// Writes the audit event in its own unit of work, separate from the deployment transaction
    /// that failed; the text reads like "Deployment creation failed for project Web in ephemeral
    /// environment pr-12 triggered by release 1.2.0 with error: ..." with references to each
    /// entity.
    /// </summary>
    async Task StoreEphemeralEnvironmentDeploymentCreationFailedEvent(Release release, Project project, EphemeralDeploymentEnvironment ephemeralDeploymentEnvironment, Exception ex, CancellationToken cancellationToken)
    {
        await unitOfWorkExecutor.Execute<IEventStore>(async (es, ct) =>
                {
                    var builder = Event.Build(EventCategory.EphemeralEnvironmentDeploymentCreationFailed, project.SpaceId)
                        .Append("Deployment creation failed for project ")
                        .AppendReference(project.Name, project.Id)
                        .Append(" in ephemeral environment ")
                        .AppendReference(ephemeralDeploymentEnvironment.Name, ephemeralDeploymentEnvironment.Id)
                        .Append(" triggered by release ")
                        .AppendReference(release.Version, release.Id)
                        .Append(" with error: ")
                        .Append(ex.Message);

                    await es.StoreAsync(builder, ct);
                }, cancellationToken, nameof(StoreEphemeralEnvironmentDeploymentCreationFailedEvent));
    }

    /// <summary>
    /// For a phased lifecycle, asks the promotion evaluator which environments each applicable
    /// tenant should move to next, then deploys to each one. Failures on one environment do not
    /// stop the remaining environments or tenants.
    /// </summary>
    async Task EvaluateAutoDeploymentsForProgressionLifecycle(
        SpaceId spaceId,
        Release release,
        string trigger,
        ILogger logger,
        CancellationToken cancellationToken,
        User? user = null)
    {
        var query = queryExecutor.AsUserWithAllPermissions();
        // Used only for loading deployment summaries; the deployments themselves are created in
        // their own transaction inside DeployImmediately.
        var spaceContext = query.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId));

        var project = await projectDocumentStore
            .AsUserWithAllPermissions()
            .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId))
            .GetAsync(release.ProjectId!.Value, cancellationToken);

        var lifecycle = await lifecycleService.GetLifecycleBaseAsUserWithAllPermissions(release, cancellationToken);

        // If the lifecycle cannot be determined fall out here without doing anything.
        // Ephemeral environment lifecycles are the only ones that cannot be determined as the environment is created on demand,
        // and that is handled by EvaluateAutoDeploymentsForEphemeralEnvironmentLifecycle
        if (lifecycle is not Lifecycle phased)
        {
            return;
        }

        // Only static environments are loaded, from the full table cache, and this list is also
        // where eligible environment ids are resolved to names below.
        var environments = await staticEnvironmentDocumentStore
            .AsUserWithAllPermissions()
            .ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId))
            .WithFullTableCache()
            .Query()
            .ToListAsync(cancellationToken);

        // Nothing is promoted when the space has no static environments or the release has an
        // unresolved defect.
        if (environments.Count == 0 || release.HasUnresolvedDefect()) return;

        // GetOrNull is used here, so the channel may be null, which GetApplicableTenants treats as
        // no tenant tag filtering.
        var channel = await channelDocumentStore.GetOrNull(release.ChannelId!.Value, QueryOptions.ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(spaceId)), cancellationToken);

        var applicableTenants = await GetApplicableTenants(project, channel, cancellationToken);

        // Summaries are loaded once for the release and shared across all tenants; only the
        // unrestricted summaries are passed to the evaluator.
        var deploymentSummaries = await deploymentSummaryService.GetDeploymentSummaries(spaceContext, release, cancellationToken);

        foreach (var tenant in applicableTenants)
        {
            // A null tenant here asks for the untenanted progression.
            var eligibleAutoDeployEnvironments =
                lifecycleAutomaticPromotionEvaluator.EvaluateNextAutoDeployEnvironmentsForTenant(phased, environments, deploymentSummaries.UnrestrictedSummaries, tenant, project.Id.ToProjectId());
            // Joins ids for the verbose log, e.g. "Environments-1, Environments-2", or "None" when
            // nothing is eligible.
            var environmentsDebug = eligibleAutoDeployEnvironments.Any() ? string.Join(", ", eligibleAutoDeployEnvironments) : "None";
            logger.Verbose("Environments eligible for automatic release deployment: {EligibleAutoDeployEnvironments}", environmentsDebug);
            foreach (var environmentId in eligibleAutoDeployEnvironments)
            {
                // Single expects exactly one environment in the loaded list with this id.
                var environment = environments.Single(e => e.Id == environmentId.Value);

                logger.Information("Deploying release {ReleaseVersion} for {ProjectName} to {EnvironmentName} because the project lifecycle is configured for automatic promotion. {Trigger}.",
                    release.Version,
                    project.Name,
                    environment.Name,
                    trigger);
                try
                {
                    // The logger has already recorded the warning inside DeployImmediately;
                    // swallowing the rethrown exception lets the loop continue to the next
                    // environment and tenant.
                    await DeployImmediately(environment, project, release, user, tenant, logger, cancellationToken);
                }
                catch (DeploymentCreationFailedException)
                {
                    // no-op
                }
            }
        }
    }

    /// <summary>
    /// Creates one deployment of the release for the given environment and tenant unless one with a
    /// task already exists, then wakes the task queue. The semaphore is acquired before the try, so
    /// a wait cancelled by the token throws without releasing a slot it never got.
    /// </summary>
    async Task DeployImmediately(DeploymentEnvironmentBase environment, Project project, Release release, User? user, Tenant? tenant, ILogger logger, CancellationToken cancellationToken)
    {
        await OnlyOneTriggerAtATime.WaitAsync(cancellationToken);
        try
        {
            //We have to use a single transaction here to ensure that creating the deployment key and the actual deployment happens in the same transaction
            //The deployment creation needs to grab locks (eg `SELECT FOR UPDATE`) for the deployment ID allocation to work, and again the new deployment inserting to work.
            //If we do these in separate transactions, there is a possibility that the deployment ID allocation will fail, as the lock it tried to grad with `SELECT FOR UPDATE` is no longer there.
            await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, IDeploymentFactory>(async (deployTransaction, deploymentFactory, ct) =>
                {
                    // Built from the transaction's executor so the duplicate check and the
                    // creation read and write inside the same transaction.
                    var spaceContext = deployTransaction.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.SpecificSpace(environment.SpaceId));

                    // Null for untenanted deployments, so the duplicate check compares against
                    // deployments without a tenant.
                    var tenantId = tenant?.Id.ToTenantId();

                    //This check makes this method idempotent, should it run twice. We can only have one in progress deployment for a project, environment and release.
                    var createdDeployment = await spaceContext.Query<Deployment>().Where(d => d.TenantId == tenantId)
                        .Where(d => d.ReleaseId == release.Id).Where(d => d.TaskId != null)
                        .FirstOrDefaultAsync(d => d.EnvironmentId == environment.Id.ToDeploymentEnvironmentId(), ct);

                    // Returning here still reaches the queue pulse after the unit of work, but no
                    // new deployment is created.
                    if (createdDeployment != null)
                    {
                        return;
                    }

                    var deploymentId = await deploymentDocumentStore.AllocateId(ct);
                    var deployment = new Deployment(deploymentId, project, release, environment, tenant);
                    // A missing user falls back to User.SystemUser, and the deployment is stamped
                    // with the clock's current UTC time.
                    await deploymentFactory.CreateDeployment(
                        spaceContext,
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
                        ct);
                }, cancellationToken, nameof(DeployImmediately));

            // Wakes whatever waits on "ServerTaskQueue" after the unit of work has finished, so
            // the newly created deployment task can be picked up.
            blockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
        catch (DeploymentCreationFailedException ex)
        {
            // Logged here with tenant and environment names, then rethrown so each caller decides
            // whether to record, skip or continue.
            logger.Warning("Unable to trigger deployment for project {ProjectName} release {ReleaseVersion} to tenant {TenantName} in environment {EnvironmentName}: {ErrorMessage}",
                project.Name, release.Version, tenant?.Name ?? Untenanted, environment.Name, ex.Message);
            throw;
        }
        finally
        {
            // Released on success, duplicate skip and failure alike, so a failed deployment never
            // blocks later triggers.
            OnlyOneTriggerAtATime.Release();
        }
    }

    /// <summary>
    /// Returns the tenants to evaluate, where null stands for an untenanted deployment. For
    /// example, a project that allows both modes with a channel lacking tenant tags yields its
    /// connected tenants plus one null entry; if the channel has tenant tags, only matching tenants
    /// are returned.
    /// </summary>
    async Task<IReadOnlyCollection<Tenant?>> GetApplicableTenants(Project project, Channel? channel, CancellationToken cancellationToken)
    {
        var possibleTenants = new List<Tenant?>();

        if (project.CanPerformTenantedDeployments())
        {
            var projectId = project.Id.ToProjectId();
            // Tenants connected to the project are read from the full table cache and kept only if
            // the channel's tenant tag rules accept them; with no channel, all of them are kept.
            var results = (await this.tenantDocumentStore.GetAllForProjectFromFullTableCacheAsync(projectId, cancellationToken)).Where(tenant =>
                channel == null || channel.AppliesToTenant(tagTesterFactory.TenantTagTesterFor(TenantMapper.Map(tenant))));
            possibleTenants.AddRange(results);
        }

        if (project.CanPerformUntenantedDeployments())
        {
            // An untenanted candidate is added only when the channel has no tenant tags, since a
            // tag filter cannot match a deployment without a tenant.
            if (channel == null || channel.TenantTags.None())
            {
                possibleTenants.Add(null); // Add untenanted continuous deployment
            }
        }

        // May be empty, in which case the caller deploys nothing.
        return possibleTenants;
    }
}
