/*
 * Builds the deployment template for a release: the environments and tenants it can be promoted
 * to, and whether its deployment process, project variables or library variable sets have changed
 * since the release's snapshots were taken. Handle loads the release and, through its ids, the
 * channel, snapshot process, snapshot variables and project, then asks GetPromotions for targets
 * and compares current documents against the snapshots. Promotions branch on channel type:
 * lifecycle channels combine lifecycle progression with per-tenant and untenanted
 * create-permission checks, while ephemeral-environment channels list the children of the
 * lifecycle's parent environment that pass a permission check. Permission checks build throwaway
 * Deployment objects with fresh Guid ids and ask the access checker whether they could be created.
 * Every link in the response is built from routes scoped to the project's space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Git.Schema.Exceptions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using Octopus.Core.Routes.Api;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.TinyTypes;
using Octopus.Git;

namespace Octopus.Core.Features.Releases;
using LibraryVariableSetSnapshot = Octopus.Core.Model.Projects.LibraryVariableSetSnapshot;

/// <summary>
/// Holds only injected services and stores in fields, so nothing from one Handle call is kept for
/// the next; each request reloads the documents it compares.
/// </summary>
class GetReleaseDeploymentTemplateRequestHandler : IHandleRequest<MessageContracts.GetReleaseDeploymentTemplateRequest, MessageContracts.GetReleaseDeploymentTemplateResponse>
{
    readonly IOctopusQueryExecutor queryExecutor;
    readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
    readonly ILifecycleService lifecycleService;
    readonly IDeploymentSummaryService deploymentSummaryService;
    readonly TagTesterFactory tagTesterFactory;

    readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
    /// <summary>
    /// Two stores of the same type: this one reads release snapshots and is always the
    /// "Database"-keyed store, while the current-process store below is queried by a project path
    /// that may carry a git ref.
    /// </summary>
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
    readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> staticDeploymentEnvironmentDocumentStore;
    readonly IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralDeploymentEnvironmentDocumentStore;
    readonly IGitRepositoryFactory gitRepositoryFactory;
    readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;

    public GetReleaseDeploymentTemplateRequestHandler(
        IOctopusQueryExecutor queryExecutor,
        ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
        ILifecycleService lifecycleService,
        IDeploymentSummaryService deploymentSummaryService,
        TagTesterFactory tagTesterFactory,
        IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore,
        IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
        IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IReadOnlyDocumentStore<Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> staticDeploymentEnvironmentDocumentStore,
        IReadOnlyDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralDeploymentEnvironmentDocumentStore,
        IGitRepositoryFactory gitRepositoryFactory,
        IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore
    )
    {
        this.queryExecutor = queryExecutor;
        this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
        this.lifecycleService = lifecycleService;
        this.deploymentSummaryService = deploymentSummaryService;
        this.tagTesterFactory = tagTesterFactory;
        this.releaseDocumentStore = releaseDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        // The keyed lookup picks the store registered under "Database", then wraps it read-only to
        // fit the field type.
        this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"].AsReadOnly();
        this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
        this.variableSetDocumentStore = variableSetDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.staticDeploymentEnvironmentDocumentStore = staticDeploymentEnvironmentDocumentStore;
        this.ephemeralDeploymentEnvironmentDocumentStore = ephemeralDeploymentEnvironmentDocumentStore;
        this.gitRepositoryFactory = gitRepositoryFactory;
        this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
    }

    public async Task<MessageContracts.GetReleaseDeploymentTemplateResponse> Handle(MessageContracts.GetReleaseDeploymentTemplateRequest request, CancellationToken cancellationToken)
    {
        // The release is loaded first because every later lookup uses its channel, project and
        // snapshot ids.
        var release = await releaseDocumentStore.GetAsync(request.Id, cancellationToken);
        // The channel, the snapshot process and both variable sets are read with all permissions,
        // so these reads do not depend on what the caller may view; the release and project use
        // the stores' default options.
        var channel = await channelDocumentStore.Get(release.ChannelId.Value, QueryOptions.AsUserWithAllPermissions(), cancellationToken);
        var releaseProcess = await snapshotDeploymentProcessDocumentStore.AsUserWithAllPermissions().GetAsync(release.ProjectDeploymentProcessSnapshotId, cancellationToken);
        // The release's snapshot variable set id is wrapped as a database id, while the project's
        // live variable set id is derived from the project id below; the two are compared for
        // IsVariableSetModified.
        var releaseVariables = await variableSetDocumentStore.AsUserWithAllPermissions().GetAsync(new VariableSetDatabaseId(release.ProjectVariableSetSnapshotId), cancellationToken);
        var project = await projectDocumentStore.GetAsync(release.ProjectId.Value, cancellationToken);
        var projectVariables = await variableSetDocumentStore.AsUserWithAllPermissions().GetAsync(VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);

        // Returns environment targets as the common base type, so lifecycle and ephemeral channels
        // feed the same mapping below.
        var (environmentPromotions, tenantPromotions) = await GetPromotions(project, release, channel, cancellationToken);

        // Returns true when the process has changed or its git ref no longer resolves, and false
        // when the git lookup throws.
        var isDeploymentProcessModified = await IsDeploymentProcessModifiedOrMissing(project, releaseProcess, release, cancellationToken);
        var haveLibraryVariablesChanged = await HaveLibraryVariablesChanged(release.LibraryVariableSetSnapshots, cancellationToken);
        var spaceRoutes = Octopus.Core.Routes.Route.Api.ForSpace(project.SpaceId);
        var environmentRoutes = spaceRoutes.Environments;
        var releaseRoutes = spaceRoutes.Releases;
        // Untenanted preview links use ResolvePartial with only release and environment ids,
        // unlike the tenant previews in CreateTenantPromotions, which resolve with a tenant id as
        // well.
        var response = new MessageContracts.GetReleaseDeploymentTemplateResponse(
            new DeploymentTemplateResource
            {
                IsDeploymentProcessModified = isDeploymentProcessModified,
                IsVariableSetModified = projectVariables.HasChangedSinceLastSnapshot(releaseVariables),
                IsLibraryVariableSetModified = haveLibraryVariablesChanged,
                PromoteTo = environmentPromotions.Select(e => new DeploymentPromotionTarget
                {
                    Id = e.Id.ToDeploymentEnvironmentId(),
                    Name = e.Name,
                    Links = LinkCollection
                        .Self(UrlTemplate.Resolve(environmentRoutes.Get, e.Id))
                        .Add("Preview",
                            UrlTemplate.ResolvePartial(releaseRoutes.DeploymentPreview, release.Id, e.Id))
                }).ToList(),
                Links = LinkCollection
                    .Self(UrlTemplate.Resolve(releaseRoutes.DeploymentTemplate, release.Id))
                    .Add("Release", UrlTemplate.Resolve(releaseRoutes.Get, release.Id)),
                TenantPromotions = tenantPromotions
            });

        return response;
    }

    /// <summary>
    /// Any channel type other than Lifecycle or EphemeralEnvironment ends the request with an
    /// ArgumentException.
    /// </summary>
    async Task<(List<DeploymentEnvironmentBase> environmentPromotions, List<DeploymentPromotionTenant> tenantPromotions)> GetPromotions(Project project, Release release, Channel channel, CancellationToken cancellationToken)
    {
        switch (channel.Type)
        {
            case ChannelType.Lifecycle:
                var (staticDeploymentEnvironmentPromotions, tenantPromotions) = await GetPromotionsForLifecycleChannel(project, release, channel, cancellationToken);
                // The typed list is copied into a new base-type list because List<T> cannot be
                // returned as a list of its base type.
                return (new List<DeploymentEnvironmentBase>(staticDeploymentEnvironmentPromotions), tenantPromotions);
            case ChannelType.EphemeralEnvironment:
                var (ephemeralDeploymentEnvironmentPromotions, ephemeralTenantPromotions) = await GetPromotionsForEphemeralEnviornmentChannel(project, release, channel, cancellationToken);
                return (new List<DeploymentEnvironmentBase>(ephemeralDeploymentEnvironmentPromotions), ephemeralTenantPromotions);
            default:
                throw new ArgumentException($"Unsupported channel type: {channel.Type}", nameof(channel));
        }
    }

    async Task<(List<StaticDeploymentEnvironment> environmentPromotions, List<DeploymentPromotionTenant> tenantPromotions)> GetPromotionsForLifecycleChannel(Project project, Release release, Channel channel, CancellationToken cancellationToken)
    {
        // Repeats the switch's check so a direct caller with another channel type fails early
        // instead of evaluating a lifecycle.
        if (channel.Type != ChannelType.Lifecycle)
        {
            throw new ArgumentException($"Expected channel type to be {ChannelType.Lifecycle}, but was {channel.Type}.", nameof(channel));
        }

        // Tenants connected to the project, read through a full-table cache, before the channel's
        // tenant tag rules narrow them.
        var tenantsInProject = await tenantDocumentStore.GetAllForProjectFromFullTableCacheAsync(project.Id.ToProjectId(), cancellationToken);

        // Each tenant is mapped and given its own tag tester, and only tenants the channel applies
        // to stay in the list.
        var tenantsForChannel = tenantsInProject.Where(tenant => channel.AppliesToTenant(tagTesterFactory.TenantTagTesterFor(tenant.Map()))).ToList();

        // Ordered by SortOrder, then Id to break ties; both IntersectBy and Where keep this order,
        // so promotion lists come out in the same sequence.
        var environments = await staticDeploymentEnvironmentDocumentStore.AsUserWithAllPermissions()
            .Query()
            .OrderBy(o => o.SortOrder)
            .ThenBy(o => o.Id)
            .ToListAsync(cancellationToken);

        // Existing deployments of this release, which the progression evaluator uses to decide
        // which environments come next.
        var deploymentSummaries = await deploymentSummaryService.GetDeploymentSummaries(queryExecutor, release, cancellationToken);

        // This check runs only after tenants, environments and summaries are loaded; a null, empty
        // or whitespace LifecycleId throws InvalidOperationException.
        if (string.IsNullOrWhiteSpace(project.LifecycleId))
        {
            throw new InvalidOperationException("A lifecycle has not been assigned to this project.");
        }

        // The lifecycle is resolved from the release, not read from project.LifecycleId, which is
        // only checked for presence.
        var lifecycle = await lifecycleService.GetLifecycle(release, cancellationToken);
        // The result provides AllowedEnvironments for untenanted deployments and
        // AllowedTenantEnvironments per tenant, both used below.
        var progress = lifecycleProgressionEvaluator.Evaluate(release.HasUnresolvedDefect(), deploymentSummaries, environments, lifecycle, tenantsForChannel, release.ProjectId);

        // ToList runs the lazy iterator once; without it, the SelectMany below and the response
        // would each repeat the per-tenant permission checks and create new Guid ids.
        var tenantPromotions = CreateTenantPromotions(project, release, progress, tenantsForChannel, environments).ToList();

        // Collects every environment in which at least one tenant received a target; if tenant A
        // may go to Dev and tenant B to Dev and Test, this holds Dev and Test.
        var environmentsInWhichTenantedDeploymentsCanBeCreated = new ReferenceCollection<DeploymentEnvironmentId>(tenantPromotions.SelectMany(tp => tp.PromoteTo.Select(p => p.Id)));

        // An environment is listed if an untenanted deployment is allowed there or any tenant can
        // deploy there; for example, Dev stays listed even when untenanted creation is denied, as
        // long as some tenant may deploy to Dev.
        var environmentPromotions = environments
            .Where(e => CanPerformAnyKindOfDeploymentInEnvironment(queryExecutor, progress.AllowedEnvironments, project, e, release, environmentsInWhichTenantedDeploymentsCanBeCreated))
            .ToList();

        return (environmentPromotions, tenantPromotions);
    }

    /// <summary>
    /// Ephemeral channels skip lifecycle progression and tenants; targets depend only on the parent
    /// environment and create permission.
    /// </summary>
    async Task<(List<EphemeralDeploymentEnvironment> environmentPromotions, List<DeploymentPromotionTenant> tenantPromotions)> GetPromotionsForEphemeralEnviornmentChannel(Project project, Release release, Channel channel, CancellationToken cancellationToken)
    {
        // The channel's lifecycle is cast directly, so a channel of this type must resolve to an
        // ephemeral-environment lifecycle or the cast throws.
        var parentEnvironmentId = ((EphemeralEnvironmentLifecycle)await lifecycleService.GetLifecycleBase(channel, cancellationToken)).ParentEnvironmentId.Value;
        // Every ephemeral environment under that parent is fetched with no ordering applied, then
        // filtered only by permission.
        var ephemeralEnvironments = await ephemeralDeploymentEnvironmentDocumentStore.AsUserWithAllPermissions()
            .Query()
            .Where(e => e.ParentEnvironmentId == parentEnvironmentId)
            .ToListAsync(cancellationToken);

        // Ephemeral Deployments don't promote to tenants like Lifecycles do
        var tenantPromotions = new List<DeploymentPromotionTenant>();

        // Each environment is kept only if a dummy untenanted deployment into it could be created
        // by the caller.
        var environmentPromotions = ephemeralEnvironments
            .Where(e => CanPerformDeploymentInEphemeralEnvironment(queryExecutor, project, e, release))
            .ToList();

        return (environmentPromotions, tenantPromotions);
    }

    /// <summary>
    /// If the promotion list includes a tenant, they can only be promoted to a project-environment that
    /// the tenant will receive untenanted features from, and for which the progression evaluator says the
    /// tenant's promotion can occur
    ///
    /// Otherwise, return a multidimensional list of environments that each tenant can be promoted to and
    /// their project variables.
    ///
    /// This is because not all untenanted features from a previous project-environment will be
    /// deployed for a tenant if the tenant does not have access to them. For example, imagine we have a two stage tenanted+
    /// untenanted release that has deployed a "Notifier" project to the Dev and Staging environments without any tenants,
    /// but the NotifierExam project has only been deployed to the Dev environment. The NotifierExam tenant can only be
    /// promoted to Dev.
    /// </summary>
    IEnumerable<DeploymentPromotionTenant> CreateTenantPromotions(Project project, Release release, LifecycleProgression progress, IEnumerable<Tenant> tenants, IReadOnlyCollection<StaticDeploymentEnvironment> environments)
    {
        // The method is a lazy iterator, so this body and its permission checks run again on each
        // enumeration of the result.
        var spaceRoutes = Octopus.Core.Routes.Route.Api.ForSpace(project.SpaceId);
        foreach (var tenant in tenants)
        {
            // IntersectBy keeps the project environments whose ids the evaluator allowed for this
            // tenant, in environment order; each one then gets a dummy tenanted deployment with a
            // fresh id that must pass the create-permission check.
            var environmentsThisTenantCanBeDeployedTo = environments
                .IntersectBy(progress.AllowedTenantEnvironments[tenant.Id.ToTenantId()], environment => environment.Id.ToDeploymentEnvironmentId())
                .Select(environment => new
                {
                    environment,
                    deployment = new Deployment(Guid.NewGuid().ToString().ToDeploymentId(), project, release, environment, tenant)
                })
                .Where(a => queryExecutor.GetAccessChecker<Deployment>().CanCreate(a.deployment).IsAllowed)
                .Select(a => new { a.environment.Name, EnvironmentId = a.environment.Id.ToDeploymentEnvironmentId() })
                .ToList();

            // Tenants left with no permitted environment are omitted from the result entirely, not
            // returned with an empty PromoteTo list.
            if (environmentsThisTenantCanBeDeployedTo.None())
            {
                continue;
            }

            var promotion = new DeploymentPromotionTenant
            {
                Id = tenant.Id,
                Name = tenant.Name,
                Links = LinkCollection.Self(UrlTemplate.Resolve(spaceRoutes.Tenants.Get, tenant.Id)),
                PromoteTo = environmentsThisTenantCanBeDeployedTo
                    .Select(target =>
                    {
                        var environmentRoutes = spaceRoutes.Environments;
                        // Tenant preview links carry release, environment and tenant ids, so each
                        // one points at a single tenant deployment.
                        return new DeploymentPromotionTarget
                        {
                            Id = target.EnvironmentId,
                            Name = target.Name,
                            Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, target.EnvironmentId))
                                .Add("Preview", UrlTemplate.Resolve(spaceRoutes.Releases.DeploymentTenantPreview, release.Id, target.EnvironmentId, tenant.Id))
                        };
                    })
                    .ToList()
            };
            yield return promotion;
        }
    }

    async Task<bool> IsDeploymentProcessModifiedOrMissing(Project project, DeploymentProcess releaseProcess, Release release, CancellationToken cancellationToken)
    {
        // Prefers the release's git ref, then its commit, then the project's default branch; e.g.
        // a release with no ref but a commit uses the commit, and a database-persisted release
        // with neither leaves this null.
        var gitRefString = release.VersionControlReference?.GitRef ?? release.VersionControlReference?.GitCommit;
        if (gitRefString == null && project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings)
        {
            gitRefString = gitPersistenceSettings.DefaultBranch.Value;
        }

        if (gitRefString != null)
        {
            // A repository is opened only when there is a ref to resolve; database-persisted
            // projects skip straight to the process lookup.
            var repository = await gitRepositoryFactory.GetOrCreate(project.Id.ToProjectId(), cancellationToken);

            // A ref that fails with an exception reports the process as unmodified, while one that
            // resolves to null reports it as modified or missing; these two outcomes differ on
            // purpose.
            try
            {
                var commitId = await repository.ResolveGitRefOrNull(gitRefString, cancellationToken);
                // A ref that no longer resolves, such as a deleted branch, is reported as
                // modified or missing rather than failing the whole request.
                if (commitId == null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                //this might be due to a bad ref, but it doens't actually matter
                //because we don't need a valid ref to resolve the project path
                //if we fail, we'll fall back to whatever the project path would
                //have pointed to anyway
                return false;
            }
        }

        // Stays null when no ref was found, which selects the plain project path below.
        var gitRef = gitRefString?.ToGitRef();

        // Without a ref, the current process comes from the project's own path; with one, it is
        // read at that ref.
        var projectPath = gitRef == null
            ? project.Id.ToProjectPath()
            : new ProjectPathWithGitRef(project.Id.ToProjectId(), gitRef);

        // The reference supplies the DeploymentProcessId for the current process at the chosen
        // path.
        var reference = ProjectReference.FromProjectPath(project, projectPath);

        try
        {
            // Schema errors raised while reading the process at a git ref are reported as
            // unmodified rather than failing the whole template request.
            var currentDeploymentProcess = await currentDeploymentProcessDocumentStore.AsUserWithAllPermissions().GetAsync(reference.DeploymentProcessId, cancellationToken);
            return currentDeploymentProcess.HasChangedSinceLastSnapshot(releaseProcess);
        }
        catch (GitSchemaException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds an untenanted Deployment with a fresh Guid id; in this handler it is only passed to
    /// CanCreate for permission checks.
    /// </summary>
    static Deployment DummyDeploymentForPermissionCheck(Project project, Release release, DeploymentEnvironmentBase environment)
    {
        return new Deployment(Guid.NewGuid().ToString().ToDeploymentId(), project, release, environment, null);
    }

    /// <summary>
    /// Untenanted permission is checked against the lifecycle's allowed environments and the access
    /// checker, while tenanted permission was already decided in CreateTenantPromotions and is only
    /// looked up here.
    /// </summary>
    static bool CanPerformAnyKindOfDeploymentInEnvironment(
        IOctopusQueryExecutor queryExecutor,
        ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments,
        Project project,
        StaticDeploymentEnvironment environment,
        Release release,
        ReferenceCollection<DeploymentEnvironmentId> environmentsInWhichTenantedDeploymentsCanBeCreated)
    {
        var dummyDeployment = DummyDeploymentForPermissionCheck(project, release, environment);

        var canPerformUntenantedDeployment = CanPerformDeployment(queryExecutor, allowedEnvironments, dummyDeployment);

        var envId = environment.Id.ToDeploymentEnvironmentId();
        var canPerformTenantedDeployment = environmentsInWhichTenantedDeploymentsCanBeCreated.Contains(envId);

        return canPerformUntenantedDeployment || canPerformTenantedDeployment;
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so the access checker is consulted only for environments the
    /// lifecycle allows.
    /// </summary>
    static bool CanPerformDeployment(IOctopusQueryExecutor queryExecutor, ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments, Deployment deployment)
    {
        return allowedEnvironments.Contains(deployment.EnvironmentId) && queryExecutor.GetAccessChecker<Deployment>().CanCreate(deployment).IsAllowed;
    }

    /// <summary>
    /// Ephemeral environments have no lifecycle gating, so create permission alone decides.
    /// </summary>
    static bool CanPerformDeploymentInEphemeralEnvironment(IOctopusQueryExecutor queryExecutor, Project project, EphemeralDeploymentEnvironment environment, Release release)
    {
        var dummyDeployment = DummyDeploymentForPermissionCheck(project, release, environment);
        return queryExecutor.GetAccessChecker<Deployment>().CanCreate(dummyDeployment).IsAllowed;
    }

    /// <summary>
    /// Loads every current and snapshot variable set in two batched reads, then returns true at the
    /// first set that changed; an empty snapshot list returns false.
    /// </summary>
    async Task<bool> HaveLibraryVariablesChanged(List<LibraryVariableSetSnapshot> libraryVariableSetSnapshots, CancellationToken cancellationToken)
    {
        var currentVariableSets = await LoadCurrentVariableSets(libraryVariableSetSnapshots.Select(set => set.LibraryVariableSetId).ToArray(), cancellationToken);
        var variableSetSnapshots = await LoadVariableSetSnapshots(libraryVariableSetSnapshots.Select(set => set.VariableSetSnapshotId).ToArray(), cancellationToken);

        foreach (var libraryVariableSet in libraryVariableSetSnapshots)
        {
            // Both dictionary lookups throw KeyNotFoundException if a library variable set or its
            // snapshot could not be loaded.
            var currentVariableSet = currentVariableSets[libraryVariableSet.LibraryVariableSetId];
            var variableSetSnapshot = variableSetSnapshots[libraryVariableSet.VariableSetSnapshotId];

            if (currentVariableSet.HasChangedSinceLastSnapshot(variableSetSnapshot))
            {
                return true;
            }
        }

        return false;
    }

    async Task<Dictionary<string, VariableSet>> LoadVariableSetSnapshots(IReadOnlyCollection<string> variableSetSnapshotIds, CancellationToken cancellationToken)
    {
        // Snapshot ids are wrapped as database ids for the batch read.
        var variableSetSnapshot = await variableSetDocumentStore.AsUserWithAllPermissions().GetManyAsync(variableSetSnapshotIds.Select(id => new VariableSetDatabaseId(id)).ToList(), cancellationToken);
        // Keyed by the legacy string id so it matches the VariableSetSnapshotId strings stored on
        // the release.
        return variableSetSnapshot.ToDictionary(set => set.Id.ToLegacyStringId());
    }

    /// <summary>
    /// Resolves in two hops: each library variable set gives its VariableSetId, and those variable
    /// sets are then loaded, so the result maps library set id to its current variable set.
    /// </summary>
    async Task<Dictionary<string, VariableSet>> LoadCurrentVariableSets(IReadOnlyCollection<string> libraryVariableSetIds, CancellationToken cancellationToken)
    {
        // The key is the library variable set id and the value is the id of its variable set; e.g.
        // library set A with VariableSetId X yields A to X.
        var libraryVariableSets = (await libraryVariableSetDocumentStore.AsUserWithAllPermissions().GetManyAsync(libraryVariableSetIds, cancellationToken))
            .ToDictionary(set => set.Id, set => set.VariableSetId);

        var currentVariableSetsResult = await variableSetDocumentStore.AsUserWithAllPermissions().GetManyAsync(libraryVariableSets.Values.Select(id => new VariableSetDatabaseId(id)).ToList(), cancellationToken);
        var currentVariableSets = currentVariableSetsResult.ToDictionary(set => set.Id);

        // Each stored VariableSetId is rewrapped as a database id to find its loaded set, so a
        // library set whose variable set was not returned throws here.
        return libraryVariableSets.ToDictionary(set => set.Key, set => currentVariableSets[new VariableSetDatabaseId(set.Value)]);
    }
}
