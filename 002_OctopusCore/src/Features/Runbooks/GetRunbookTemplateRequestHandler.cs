/*
 * Builds the runbook run template, which lists the environments a runbook can be run in and, for
 * each tenant, the environments where a tenanted run is possible. The two Handle methods load the
 * runbook and its project, one by database id and one by a project-scoped id at a resolved git
 * ref. Each checks the project against its route and then calls the shared HandleInternal.
 * HandleInternal loads the tenants filtered to the runbook and the runbook's environments, then
 * works out each tenant's allowed environments. It builds tenant promotions with permission
 * checks, then lists the untenanted targets, adding any environment where at least one tenanted
 * run passed. Every target carries a self link and a preview link built from space-scoped routes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Git;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Runbooks;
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
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Tenants;
using ProjectId = CalvaDor.MessageContracts.Features.Projects.ProjectId;

namespace Octopus.Core.Features.Runbooks
{
    /// <summary>
    /// Handles both the database-route and git-route template requests; no state is kept between
    /// calls beyond the injected services.
    /// </summary>
    class GetRunbookTemplateRequestHandler : IHandleRequest<GetRunbookTemplateInDatabaseRequest, GetRunbookTemplateInDatabaseResponse>,
                                             IHandleRequest<GetRunbookTemplateInGitRequest, GetRunbookTemplateInGitResponse>
    {
        /// <summary>
        /// Passed into the static permission helpers rather than read from the instance, so those
        /// helpers stay static.
        /// </summary>
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IRunbookService runbookService;
        private readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        /// <summary>
        /// Used only by the git-route handler, to turn the requested ref into the concrete ref the
        /// runbook id needs.
        /// </summary>
        readonly IGitRefResolver gitRefResolver;
        
        public GetRunbookTemplateRequestHandler(
            IOctopusQueryExecutor queryExecutor,
            IRunbookService runbookService,
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<VariableSet, VariableSetIdentifier> variableSetDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IGitRefResolver gitRefResolver)
        {
            this.queryExecutor = queryExecutor;
            this.runbookService = runbookService;
            this.runbookDocumentStore = runbookDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.variableSetDocumentStore = variableSetDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.gitRefResolver = gitRefResolver;
        }
        
        /// <summary>
        /// Database route: the project is loaded from the runbook's own ProjectId, and the
        /// project-level route check runs before any template work is done.
        /// </summary>
        public async Task<GetRunbookTemplateInDatabaseResponse> Handle(GetRunbookTemplateInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var runbookId = new RunbookDatabaseId(request.Id.Value);
            var runbook = await runbookDocumentStore.GetAsync(runbookId, cancellationToken);
            var project = await projectDocumentStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();
            
            var runbookTemplate = await HandleInternal(project, runbook, cancellationToken);
            return new GetRunbookTemplateInDatabaseResponse(runbookTemplate);
        }
        
        public async Task<GetRunbookTemplateInGitResponse> Handle(GetRunbookTemplateInGitRequest request, CancellationToken cancellationToken)
        {
            // The ref must be resolved first because RunbookGitId is built from it. The runbook is
            // looked up inside the requested project at that ref, but the project used afterwards
            // comes from the runbook's ProjectId.
            var gitRef = await gitRefResolver.Resolve(request.ProjectId, request.GitRef, cancellationToken);
            var runbookId = new RunbookGitId(request.ProjectId, gitRef, request.Id.Value);
            var runbook = await runbookDocumentStore.GetAsync(runbookId, cancellationToken);
            var project = await projectDocumentStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();

            var runbookTemplate = await HandleInternal(project, runbook, cancellationToken);
            return new GetRunbookTemplateInGitResponse(runbookTemplate);
        }

        /// <summary>
        /// Shared by both routes once the runbook and project are loaded; the result depends only
        /// on these two documents, the stores and the permission checks.
        /// </summary>
        async Task<RunbookRunTemplateResource> HandleInternal(Project project, Runbook runbook, CancellationToken cancellationToken)
        {
            // NOTE: We may be able to try and reuse bits of this if needed. We should aim not to diverge this code too much.
            // Originally based on DeploymentPromotionTargetModelMapper but only using bits we need for a RunbookRun

            // Fetch details of tenants that are connected to this project and are assigned to environments
            var tenants = await tenantDocumentStore.Query()
                                                   .AsNoTracking()
                                                   .FilterToProjectRunbook(runbook)
                                                   .ToListAsync(cancellationToken);

            // Fetch all static environments for this project, regardless of tenant
            var environments = await runbookService.GetAllEnvironmentsForRunbook(runbook.Id, cancellationToken);

            // Holds every environment returned for the runbook, so the untenanted permission check
            // treats all of them as allowed.
            var allowedEnvironmentIds = new ReferenceCollection<DeploymentEnvironmentId>(environments.Select(x => x.Id.ToDeploymentEnvironmentId())); // Not doing any filtering for now

            // Fetch all the tenants each with their individual filtering (This is the expensive bit)
            var tenantInfoWithEnvironments = RunbookRunTemplateCommonActions.GetRelevantTenants(tenants, environments.OfType<StaticDeploymentEnvironment>().ToList(), project.Id.ToProjectId());
            // ToDictionary throws on a duplicate TenantId. Only tenants present here can get a
            // promotion, even if more were loaded above.
            var tenantAllowedEnvironments = tenantInfoWithEnvironments.ToDictionary(ti => ti.TenantId, ti => ti.AllowedEnvironments);

            // Tenant routes are scoped to the project's space, while environment and runbook
            // routes are scoped to the runbook's space.
            var tenantRoutes = Route.Api.ForSpace(project.SpaceId).Tenants;
            var environmentRoutes = Route.Api.ForSpace(runbook.SpaceId).Environments;
            var runbookRoutes = Route.Api.ForSpace(runbook.SpaceId).Runbooks;

            // ToList runs the lazy iterator once. Without it, the permission checks would run
            // again on each of the two enumerations below, the indirect-environment set and the
            // response.
            var tenantPromotions = BuildTenantPromotionList(environments, tenants, tenantAllowedEnvironments, runbook, project, queryExecutor, environmentRoutes, runbookRoutes, tenantRoutes).ToList();

            // For each environment we want to work out if the user has runbook run create for a tenanted run, and add it to the list if so
            var environmentsInWhichTenantedRunbookRunsCanBeCreated = new ReferenceCollection<DeploymentEnvironmentId>(
                tenantPromotions.SelectMany(tp => tp.PromoteTo.Select(p => p.Id)));

            // Don't be tempted to reuse this class for RunbookSnapshotTemplates, these are actually custom to only work with Runbook Runs which is why we need to reuse this
            return new RunbookRunTemplateResource
            {
                IsRunbookProcessModified = false,
                IsVariableSetModified = false,
                IsLibraryVariableSetModified = false,

                PromoteTo = environments.Where(e => CanPerformAnyKindOfRunInEnvironment(queryExecutor, allowedEnvironmentIds, project, e, runbook, environmentsInWhichTenantedRunbookRunsCanBeCreated))
                                        .Select(e => new DeploymentPromotionTarget
                                        {
                                            Id = e.Id.ToDeploymentEnvironmentId(),
                                            Name = e.Name,

                                            Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id }))
                                                                  .Add("RunbookRunPreview", UrlTemplate.ResolvePartial(runbookRoutes.GetRunbookRunPreview, new { id = runbook.Id, environmentId = e.Id }))
                                        })
                                        .ToList(),
                Links = LinkCollection.Self(UrlTemplate.Resolve(runbookRoutes.GetRunbookRunTemplate, new { id = runbook.Id })),
                TenantPromotions = tenantPromotions
            };

            // Lazy iterator that yields one promotion per tenant with at least one environment
            // passing the tenanted check, tested against that tenant's own allowed ids. Example:
            // tenant T is allowed Dev and Prod but only passes the check in Dev, so it yields T
            // with a single Dev target. A tenant passing in none is omitted.
            static IEnumerable<DeploymentPromotionTenant> BuildTenantPromotionList(IEnumerable<DeploymentEnvironmentBase> environments,
                                                                                   List<Tenant> relevantTenants,
                                                                                   Dictionary<TenantId, ReferenceCollection<DeploymentEnvironmentId>> tenantAllowedEnvironments,
                                                                                   Runbook runbook,
                                                                                   Project project,
                                                                                   IOctopusQueryExecutor queryExecutor,
                                                                                   EnvironmentRoutes environmentRoutes,
                                                                                   RunbookRoutes runbookRoutes,
                                                                                   TenantRoutes tenantRoutes)
            {
                foreach (var allowedTenantEnvironment in tenantAllowedEnvironments)
                {
                    var tenantId = allowedTenantEnvironment.Key;
                    // First throws if a tenant in the dictionary is missing from the loaded list,
                    // so both must come from the same tenant query.
                    var tenant = relevantTenants.First(t => t.Id.ToTenantId() == tenantId);
                    var allowedEnvironments = environments
                                              .Where(e => CanPerformTenantedRun(queryExecutor, allowedTenantEnvironment.Value, project, e, tenant, runbook))
                                              .ToList();

                    // Skipping empty results keeps tenants with no runnable environment out of
                    // TenantPromotions, and so out of the indirect-environment set.
                    if (allowedEnvironments.Any())
                        yield return new DeploymentPromotionTenant
                        {
                            Id = tenant.Id,
                            Name = tenant.Name,
                            Links = LinkCollection.Self(UrlTemplate.Resolve(tenantRoutes.Get, new { id = tenant.Id })),
                            PromoteTo = allowedEnvironments.Select(e => new DeploymentPromotionTarget
                                                           {
                                                               Id = e.Id.ToDeploymentEnvironmentId(),
                                                               Name = e.Name,
                                                               Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id }))
                                                                                         .Add(
                                                                                              "RunbookRunPreview", UrlTemplate.Resolve(
                                                                                                  runbookRoutes.GetRunbookRunTenantPreview, new
                                                                                                  {
                                                                                                      id = runbook.Id,
                                                                                                      environmentId = e.Id,
                                                                                                      tenantId = tenant.Id
                                                                                                  })
                                                                                             )
                                                           })
                                                           .ToList()
                        };
                }
            }
        }
        
        /// <summary>
        /// An environment is listed if the untenanted check passes or a tenanted run was already
        /// allowed there. Example: untenanted runs in Prod fail, but tenant T passes in Prod, so
        /// Prod is still a target.
        /// </summary>
        static bool CanPerformAnyKindOfRunInEnvironment(IOctopusQueryExecutor queryExecutor, ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments, Project project, DeploymentEnvironmentBase environment, Runbook runbook, ReferenceCollection<DeploymentEnvironmentId> environmentsInWhichTenantedRunbookRunsCanBeCreated)
        {
            // If the user can run non-tenanted, or the user could create a run for any tenant that is connected then add them to the list of environments we can run against
            var createdNormal = RunbookRunTemplateCommonActions.CanPerformRun(queryExecutor, allowedEnvironments, RunbookRun.ForPermissionChecksOnly(project, environment, runbook, null));
            // Membership in a set built from the tenant promotions, so tenantPromotions must be
            // built before this runs.
            var createdIndirectly = environmentsInWhichTenantedRunbookRunsCanBeCreated.Contains(environment.Id.ToDeploymentEnvironmentId());

            return createdNormal || createdIndirectly;
        }

        /// <summary>
        /// Same check as the untenanted case, but the permission-check run carries the tenant and
        /// is tested against that tenant's allowed environment ids.
        /// </summary>
        static bool CanPerformTenantedRun(IOctopusQueryExecutor queryExecutor, ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments, Project project, DeploymentEnvironmentBase environment, Tenant tenant, Runbook runbook)
            => RunbookRunTemplateCommonActions.CanPerformRun(queryExecutor, allowedEnvironments, RunbookRun.ForPermissionChecksOnly(project, environment, runbook, tenant));
    }
}
