/*
 * Answers a request for a release's deployment template: which environments the caller may deploy
 * the release to, with and without tenants, and whether the project's process, variables or
 * library variable sets differ from the release's snapshots. ExecuteRegistered loads the release,
 * its channel, its snapshots and the project. It then gathers the tenants the channel accepts and
 * the environments the caller can deploy to, and asks the lifecycle evaluator which of them are
 * allowed. CanPerformDeployment intersects each allowed set with the caller's per-environment
 * permission, first for the untenanted list and then for each tenant.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using ReferenceCollection = CalvaDor.MessageContracts.ReferenceCollection;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Tags;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;
using Octopus.Core.Features.Environments;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Projects;
using Octopus.Core.Util;

namespace CalvaDor.Web.Api.Actions
{
    public class DeploymentTemplateAction : CustomActionWithIdResponder<DeploymentTemplateAction>
    {
        /// <summary>
        /// Both registrations are static and shared by every instance: a 200 response carrying the
        /// template resource, and a 500 response with a fixed message.
        /// </summary>
        private static readonly OctopusJsonRegistration<DeploymentTemplateResource>  deploymentTemplateResponse = Responder<CustomActionResponseDescriptor<DeploymentTemplateAction>>.RegisterReturnedResponse<DeploymentTemplateResource>(HttpStatusCode.OK);
        private static readonly InternalServerErrorRegistration noLifecycleError = Responder<CustomActionResponseDescriptor<DeploymentTemplateAction>>.RegisterInternalServerError("A lifecycle has not been assigned to this project.");

        private readonly IOctopusRelationalStore store;
        private readonly IOctopusRelationalTransaction transaction;
        private readonly ILifecycleProgressionEvaluator lifecycleProgressionEvaluator;
        private readonly ILifecycleService lifecycleService;
        private readonly IDeploymentSummaryService deploymentSummaryService;
        private readonly EnvironmentRoutes environmentRoutes;
        private readonly ReleaseRoutes releaseRoutes;
        private readonly TenantRoutes tenantRoutes;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public DeploymentTemplateAction(IOctopusRelationalStore store, IOctopusRelationalTransaction transaction, ILifecycleProgressionEvaluator lifecycleProgressionEvaluator, ILifecycleService lifecycleService, IDeploymentSummaryService deploymentSummaryService, EnvironmentRoutes environmentRoutes, ReleaseRoutes releaseRoutes, TenantRoutes tenantRoutes, ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.store = store;
            this.transaction = transaction;
            this.lifecycleProgressionEvaluator = lifecycleProgressionEvaluator;
            this.lifecycleService = lifecycleService;
            this.deploymentSummaryService = deploymentSummaryService;
            this.environmentRoutes = environmentRoutes;
            this.releaseRoutes = releaseRoutes;
            this.tenantRoutes = tenantRoutes;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        protected override Core.Resources.Permission ActionLevelPermission => Core.Resources.Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            // Every scope is passed as a wildcard, so this runs before any data is loaded and is
            // separate from the per-environment checks in CanPerformDeployment.
            singlePartitionPrincipal.VerifyAuthorizedFor(Permission.DeploymentCreate, "environments-*", "projectgroups-*", "projects-*", "tenants-*");

            // The release and project are loaded through the caller's transaction. The channel,
            // the snapshots and the current process and variable set are loaded through the
            // all-permissions view.
            var release = transaction.LoadRequired<Release>(id);

            var admin = transaction.AsUserWithAllPermissions();
            var channel = admin.LoadRequired<Channel>(release.ChannelId);
            var releaseDeploymentProcess = admin.LoadRequired<DeploymentProcess>(release.ProjectDeploymentProcessSnapshotId);
            var releaseVariableSet = admin.LoadRequired<VariableSet>(release.ProjectVariableSetSnapshotId);

            var project = transaction.LoadRequired<Project>(release.ProjectId);
            var projectDeploymentProcess = admin.LoadRequired<DeploymentProcess>(project.DeploymentProcessId);
            var projectVariableSet = admin.LoadRequired<VariableSet>(project.VariableSetId);

            // Tenants connected to the project are kept only when the channel's tenant tag rules
            // apply to them. A tenant id from the lifecycle result is later looked up in this
            // list.
            var connectedTenants = store.FullTableCache.ForReadingOnly.Get<Tenant>(transaction).FilterByConnectedToProject(project);
            var allowedTenants = connectedTenants.Where(tenant => channel.AppliesToTenant(new TenantTagTester(tenant))).ToList();

            // The list is ordered by SortOrder, then by Id, so ties come out in a stable order.
            // That order carries into PromoteTo and into every tenant's PromoteTo list.
            var environments = store.FullTableCache.ForReadingOnly.Get<DeploymentEnvironment>(admin).ToList().FilterForCanCreateDeployment(singlePartitionPrincipal, release.ProjectId).OrderBy(o => o.SortOrder).ThenBy(o=>o.Id).ToList();

            var deploymentSummaries = deploymentSummaryService.GetDeploymentSummaries(transaction, release);

            // This check comes after the loads, so a missing release, channel or snapshot fails in
            // LoadRequired before this error can be returned.
            if (string.IsNullOrWhiteSpace(project.LifecycleId))
                return noLifecycleError.Response();

            var lifecycle = lifecycleService.GetLifecycle(transaction, release);
            // The evaluator returns AllowedEnvironments for untenanted deployment and
            // AllowedTenantEnvironments, which pairs each tenant id with its own allowed
            // environment ids.
            var progress = lifecycleProgressionEvaluator.Evaluate(release.HasUnresolvedDefect(), deploymentSummaries, environments, lifecycle, allowedTenants, release.ProjectId);

            // The untenanted targets pass "tenants-*" as the tenant in the permission check. Their
            // Preview links are built with ResolvePartial, whereas the tenant targets below use
            // Resolve.
            var template = new DeploymentTemplateResource
            {
                IsDeploymentProcessModified = projectDeploymentProcess.HasChangedSinceLastSnapshot(releaseDeploymentProcess),
                IsVariableSetModified = projectVariableSet.HasChangedSinceLastSnapshot(releaseVariableSet),
                IsLibraryVariableSetModified = HaveLibraryVariablesChanged(release.LibraryVariableSetSnapshots),
                PromoteTo = environments
                        .Where(e => CanPerformDeployment(progress.AllowedEnvironments, e, release, "tenants-*"))
                        .Select(e => new DeploymentPromotionTarget
                        {
                            Id = e.Id,
                            Name = e.Name,
                            Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id })).Add("Preview", UrlTemplate.ResolvePartial(releaseRoutes.DeploymentPreview, new { releaseId = release.Id, environmentId = e.Id })),
                        }).ToList(),
                Links = LinkCollection.Self(UrlTemplate.Resolve(releaseRoutes.DeploymentTemplate, new {id = release.Id}))
                    .Add("Release", UrlTemplate.Resolve(releaseRoutes.Get, new { id = release.Id }))
            };

            // Each entry adds at most one DeploymentPromomotionTenant. The environments keep the
            // ordering from the environments list.
            foreach (var allowedTenantEnvironment in progress.AllowedTenantEnvironments)
            {
                var tenantId = allowedTenantEnvironment.Key;
                var allowedTenantEnvironments = environments
                    .Where(e => CanPerformDeployment(allowedTenantEnvironment.Value, e, release, tenantId))
                    .ToList();

                // A tenant none of whose environments pass both the lifecycle check and the
                // permission check is left out of TenantPromotions entirely.
                if (!allowedTenantEnvironments.Any())
                {
                    continue;
                }

                // First throws if the tenant id is not among allowedTenants. The code therefore
                // relies on the evaluator returning only tenants that it was given.
                var tenant = allowedTenants.First(t => t.Id == tenantId);

                template.TenantPromotions.Add(new DeploymentPromomotionTenant
                {
                    Id = tenant.Id,
                    Name = tenant.Name,
                    Links = LinkCollection.Self(UrlTemplate.Resolve(tenantRoutes.Get, new {id = tenant.Id})),
                    PromoteTo = allowedTenantEnvironments
                        .Select(e => new DeploymentPromotionTarget
                        {
                            Id = e.Id,
                            Name = e.Name,
                            Links = LinkCollection.Self(UrlTemplate.Resolve(environmentRoutes.Get, new { id = e.Id }))
                                .Add("Preview", UrlTemplate.Resolve(releaseRoutes.DeploymentTenantPreview, new { releaseId = release.Id, environmentId = e.Id, tenantId = tenant.Id }))
                        }).ToList()
                });
            }

            return deploymentTemplateResponse.ReturnOctopusJson(this, template);
        }

        /// <summary>
        /// Both conditions must hold. For example, an environment the lifecycle allows, but for
        /// which the caller lacks DeploymentCreate for this tenant, is excluded. An environment the
        /// caller may deploy to but the lifecycle does not allow is also excluded.
        /// </summary>
        bool CanPerformDeployment(ReferenceCollection allowedEnvironments, DeploymentEnvironment environment, Release release, string tenantId)
        {
            return allowedEnvironments.Contains(environment.Id)
                && singlePartitionPrincipal.IsAuthorizedFor(Permission.DeploymentCreate, release.ProjectId, tenantId, environment.Id);
        }

        /// <summary>
        /// For each snapshot, compares the library set's current variable set with the snapshotted
        /// one. It returns true at the first difference, and false when nothing has changed or when
        /// there are no snapshots.
        /// </summary>
        private bool HaveLibraryVariablesChanged(IEnumerable<LibraryVariableSetSnapshot> libraryVariableSetSnapshots)
        {
            foreach (var libraryVariableSetSnapshot in libraryVariableSetSnapshots)
            {
                // Three loads are made per snapshot: the snapshot variables, the library set, and
                // its current variables. The cost grows with the number of library sets on the
                // release.
                var admin = transaction.AsUserWithAllPermissions();
                var snapshotVariableSet = admin.LoadRequired<VariableSet>(libraryVariableSetSnapshot.VariableSetSnapshotId);
                var libraryVariableSet = admin.LoadRequired<LibraryVariableSet>(libraryVariableSetSnapshot.LibraryVariableSetId);
                var currentVariableSet = admin.LoadRequired<VariableSet>(libraryVariableSet.VariableSetId);
                if (currentVariableSet.HasChangedSinceLastSnapshot(snapshotVariableSet))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
