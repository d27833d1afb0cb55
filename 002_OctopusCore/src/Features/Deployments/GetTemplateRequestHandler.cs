/*
 * Builds the deployment template for a release found by project name and version. The template
 * lists the environments the release may be promoted to, the promotion targets for each tenant,
 * and flags for whether project or library variables have changed since the release's snapshots.
 * Handle resolves the release id through the mediator, and GetTemplateForRelease then loads the
 * release, channel, variable sets, project, tenants, environments, deployment summaries and
 * lifecycle. The lifecycle progression evaluator decides which environments are allowed, and each
 * candidate environment is then checked with the access checker using a deployment that is built
 * in memory. Tenant promotions are computed first, because their environments also widen the
 * untenanted PromoteTo list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Deployments;

class GetTemplateRequestHandler : IHandleRequest<GetTemplateRequest, GetTemplateResponse>
{
    readonly IOctopusQueryExecutor queryExecutor;

    readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;

    readonly ILifecycleService lifecycleService;

    readonly IDeploymentSummaryService deploymentSummaryService;

    readonly TagTesterFactory tagTesterFactory;

    readonly IReadOnlyDocumentStore<Core.Model.Projects.Release, ReleaseId> releaseDocumentStore;

    readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;

    readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;

    readonly IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectDocumentStore;

    readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;

    readonly IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore;

    readonly IMediator mediator;

    public GetTemplateRequestHandler(
        IOctopusQueryExecutor queryExecutor,
        ILifecycleProgressionEvaluator lifecycleProgressionEvaluator,
        ILifecycleService lifecycleService,
        IDeploymentSummaryService deploymentSummaryService,
        TagTesterFactory tagTesterFactory,
        IReadOnlyDocumentStore<Core.Model.Projects.Release, ReleaseId> releaseDocumentStore,
        IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
        IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
        IReadOnlyDocumentStore<Core.Model.Projects.Project, string> projectDocumentStore,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        IReadOnlyDocumentStore<StaticDeploymentEnvironment, string> deploymentEnvironmentDocumentStore,
        IMediator mediator)
    {
        this.queryExecutor = queryExecutor;
        this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
        this.lifecycleService = lifecycleService;
        this.deploymentSummaryService = deploymentSummaryService;
        this.tagTesterFactory = tagTesterFactory;
        this.releaseDocumentStore = releaseDocumentStore;
        this.channelDocumentStore = channelDocumentStore;
        this.variableSetDocumentStore = variableSetDocumentStore;
        this.projectDocumentStore = projectDocumentStore;
        this.tenantDocumentStore = tenantDocumentStore;
        this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
        this.mediator = mediator;
    }

    public async Task<GetTemplateResponse> Handle(GetTemplateRequest request, CancellationToken cancellationToken)
    {
        // The mediator lookup is used only to turn the project name and version into a release id.
        // The full release document is loaded again from the store in GetTemplateForRelease.
        var release = await mediator.Request<GetProjectReleaseByVersionRequest, GetProjectReleaseByVersionResponse>(
            new GetProjectReleaseByVersionRequest(request.ProjectName, request.Version), cancellationToken);
        return new GetTemplateResponse(await GetTemplateForRelease(release.Resource.Id, cancellationToken));
    }

    async Task<DeploymentTemplateResource> GetTemplateForRelease(ReleaseId id, CancellationToken cancellationToken)
    {
        var release = await releaseDocumentStore.GetAsync(id, cancellationToken);
        // The channel and variable sets are read through all-permission queries, so the caller's
        // access is not applied while loading. Permissions are applied later, for each
        // environment, through CanPerformDeployment.
        var channel = await channelDocumentStore.Get(release.ChannelId.Value, QueryOptions.AsUserWithAllPermissions(null), cancellationToken);

        // This is the project variable snapshot taken for the release. It is compared with the
        // project's current variable set (loaded below) to set IsVariableSetModified.
        var releaseVariables = await variableSetDocumentStore.AsUserWithAllPermissions(null)
            .GetAsync(new VariableSetDatabaseId(release.ProjectVariableSetSnapshotId), cancellationToken);

        var project = await projectDocumentStore.GetAsync(release.ProjectId.Value, cancellationToken);
        var projectVariables = await variableSetDocumentStore.AsUserWithAllPermissions(null)
            .GetAsync(VariableSetDatabaseId.DeriveFromProjectId(project.Id.ToProjectId()), cancellationToken);

        var tenants = await tenantDocumentStore.GetAllForProjectFromFullTableCacheAsync(project.Id.ToProjectId(), cancellationToken);
        // Narrows the project's tenants to those the channel applies to. Each tenant is mapped and
        // tested alone, as a one-element array, against the channel's tag rules.
        var tenantsForChannel = tenants.Where(tenant => channel.AppliesToTenant(tagTesterFactory.TenantTagTesterFor(new[] { TenantMapper.Map(tenant) }))).ToList();

        var environments = await deploymentEnvironmentDocumentStore.AsUserWithAllPermissions(null)
            .WithFullTableCache(null)
            .Query()
            .ToListAsync(cancellationToken);

        // Ordering by SortOrder and then by Id keeps the order stable when sort orders tie. For
        // example, sort orders 0, 1, 1 give the 0 environment first, then the two 1s by Id. Both
        // PromoteTo lists keep this order.
        var environmentsOrderedBySortOrder = environments.ToList()
            .OrderBy(o => o.SortOrder)
            .ThenBy(o => o.Id)
            .ToList();

        var deploymentSummaries = await deploymentSummaryService.GetDeploymentSummaries(queryExecutor, release, cancellationToken);

        // This check runs only after the data loads, and it throws when the project has no
        // lifecycle id. The lifecycle itself is then taken from the channel.
        if (string.IsNullOrWhiteSpace(project.LifecycleId))
        {
            throw new ArgumentException("A lifecycle has not been assigned to this project.");
        }

        var lifecycle = await lifecycleService.GetLifecycle(channel, cancellationToken);

        // The resulting progress supplies AllowedEnvironments for untenanted deployments and
        // AllowedTenantEnvironments keyed by tenant id. Both are used below.
        var progress = lifecycleProgressionEvaluator.Evaluate(release.HasUnresolvedDefect(), deploymentSummaries, environmentsOrderedBySortOrder, lifecycle, tenantsForChannel, release.ProjectId);

        var spaceRoutes = Route.Api.ForSpace(project.SpaceId);
        var environmentRoutes = spaceRoutes.Environments;
        var releaseRoutes = spaceRoutes.Releases;

        // ToList forces the lazy local iterator to run once. Its result is read twice, by the
        // SelectMany below and as TenantPromotions. Without it, the access checks and Guid
        // creation would run again on each enumeration.
        var deploymentTenantPromotions = GetDeploymentTenantPromotions().ToList();

        // Holds the union of every environment that at least one tenant can be promoted to. An
        // environment in this set appears in the top-level PromoteTo even when an untenanted
        // deployment there is not allowed.
        var environmentsInWhichTenantedDeploymentsCanBeCreated = new ReferenceCollection<DeploymentEnvironmentId>(deploymentTenantPromotions.SelectMany(tp => tp.PromoteTo.Select(p => p.Id)));

        var template = new DeploymentTemplateResource
        {
            IsDeploymentProcessModified = false,
            IsVariableSetModified = projectVariables.HasChangedSinceLastSnapshot(releaseVariables),
            IsLibraryVariableSetModified = HaveLibraryVariablesChanged(release.LibraryVariableSetSnapshots),
            PromoteTo = environmentsOrderedBySortOrder
                  .Where(e => CanPerformAnyKindOfDeploymentInEnvironment(queryExecutor, progress.AllowedEnvironments, project, e, release, environmentsInWhichTenantedDeploymentsCanBeCreated))
                  .Select(e => new DeploymentPromotionTarget
                  {
                      Id = e.Id.ToDeploymentEnvironmentId(),
                      Name = e.Name,
                      Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id }))
                          .Add("Preview", UrlTemplate.ResolvePartial(releaseRoutes.DeploymentPreview, new { id = release.Id, environmentId = e.Id }))
                  }).ToList(),
            Links = LinkCollection.Self(UrlTemplate.Resolve(releaseRoutes.DeploymentTemplate, new { id = release.Id })).Add("Release", UrlTemplate.Resolve(releaseRoutes.Get, new { id = release.Id })),
            TenantPromotions = deploymentTenantPromotions,
        };

        return template;

        // This local iterator reads progress, tenantsForChannel, environmentsOrderedBySortOrder,
        // project and release from the enclosing method. It runs only when enumerated at the
        // ToList call above, after all of these are set.
        IEnumerable<DeploymentPromotionTenant> GetDeploymentTenantPromotions()
        {
            foreach (var allowedTenantEnvironment in progress.AllowedTenantEnvironments)
            {
                var tenantId = allowedTenantEnvironment.Key;
                // First throws if progress names a tenant id that is not in tenantsForChannel. The
                // list passed to Evaluate is the same one searched here.
                var tenant = tenantsForChannel.First(t => t.Id.ToTenantId() == tenantId);

                // Each environment must be in this tenant's allowed set and must pass the access
                // checker for a deployment that carries this tenant.
                var allowedEnvironments = environmentsOrderedBySortOrder.Where(e => CanPerformTenantedDeployment(queryExecutor, allowedTenantEnvironment.Value, project, e, release, tenant)).ToList();
                // A tenant with no permitted environment is left out entirely rather than listed
                // with an empty PromoteTo.
                if (allowedEnvironments.Any())
                {
                    yield return new DeploymentPromotionTenant
                    {
                        Id = tenant.Id,
                        Name = tenant.Name,
                        Links = LinkCollection.Self(UrlTemplate.Resolve(spaceRoutes.Tenants.Get, new { id = tenant.Id })),
                        PromoteTo = allowedEnvironments.Select(e => new DeploymentPromotionTarget
                        {
                            Id = e.Id.ToDeploymentEnvironmentId(),
                            Name = e.Name,
                            Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id }))
                                .Add("Preview", UrlTemplate.Resolve(releaseRoutes.DeploymentTenantPreview, new { id = release.Id, environmentId = e.Id, tenantId = tenant.Id }))
                        }).ToList()
                    };
                }
            }
        }
    }

    /// <summary>
    /// Returns true when either an untenanted deployment would be allowed here or the environment
    /// is in the tenanted set built in GetTemplateForRelease.
    /// </summary>
    static bool CanPerformAnyKindOfDeploymentInEnvironment(
        IOctopusQueryExecutor queryExecutor,
        ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments,
        Core.Model.Projects.Project project,
        StaticDeploymentEnvironment environment,
        Release release,
        ReferenceCollection<DeploymentEnvironmentId> environmentsInWhichTenantedDeploymentsCanBeCreated)
    {
        // The Deployment uses a new random Guid id and a null tenant. It is built only so the
        // access checker can judge an untenanted deployment to this environment.
        var canPerformUntenantedDeployment = CanPerformDeployment(queryExecutor, allowedEnvironments, new Deployment(DeploymentIdExtensionMethods.ToDeploymentId(Guid.NewGuid().ToString()), project, release, environment, null));
        var canPerformTenantedDeploymentInEnv = environmentsInWhichTenantedDeploymentsCanBeCreated.Contains(environment.Id.ToDeploymentEnvironmentId());
        return canPerformUntenantedDeployment || canPerformTenantedDeploymentInEnv;
    }

    static bool CanPerformTenantedDeployment(
        IOctopusQueryExecutor queryExecutor,
        ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments,
        Core.Model.Projects.Project project,
        StaticDeploymentEnvironment environment,
        Release release,
        Tenant? tenant) => CanPerformDeployment(queryExecutor, allowedEnvironments, new Deployment(DeploymentIdExtensionMethods.ToDeploymentId(Guid.NewGuid().ToString()), project, release, environment, tenant));

    /// <summary>
    /// The &amp;&amp; short-circuits, so the access checker is not consulted for environments the
    /// lifecycle progression does not allow.
    /// </summary>
    static bool CanPerformDeployment(
        IOctopusQueryExecutor queryExecutor,
        ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments,
        Deployment deployment) => allowedEnvironments.Contains(deployment.EnvironmentId) && queryExecutor.GetAccessChecker<Deployment>().CanCreate(deployment).IsAllowed;

    /// <summary>
    /// Returns true at the first library variable set whose current variables differ from the
    /// release's snapshot of it. It returns false when there are no snapshots or none differ.
    /// </summary>
    bool HaveLibraryVariablesChanged(IEnumerable<Model.Projects.LibraryVariableSetSnapshot> libraryVariableSetSnapshots)
    {
        foreach (var libraryVariableSetSnapshot in libraryVariableSetSnapshots)
        {
            // Each snapshot gets its own all-permission query, and each iteration makes three
            // LoadRequired calls.
            var query = queryExecutor.AsUserWithAllPermissions();
            var snapshot = query.LoadRequired<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(libraryVariableSetSnapshot.VariableSetSnapshotId));
            // The library variable set is loaded to find its current variable set id, which is
            // compared against the snapshot taken for the release.
            var libraryVariableSet = query.LoadRequired<LibraryVariableSet>(libraryVariableSetSnapshot.LibraryVariableSetId);
            var variables = query.LoadRequired<VariableSet, VariableSetIdentifier>(new VariableSetDatabaseId(libraryVariableSet.VariableSetId));
            if (variables.HasChangedSinceLastSnapshot(snapshot))
            {
                return true;
            }
        }

        return false;
    }
}
