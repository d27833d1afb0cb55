/*
 * Serves the dashboard view. The caller's saved dashboard filter is loaded, optionally widened by
 * showAll, and then narrowed by optional query values for one project, one release, tenants and
 * tenant tags. The result is built into a dashboard and returned as JSON with an OK status. Each
 * query value replaces the matching filter list rather than adding to it.
 */
using Nancy;
using Octopus.Core.Features.Dashboard;
using Octopus.Core.Features.Permissions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Api.Components;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class DashboardViewAction : CustomActionResponder<DashboardViewAction>
    {
        /// <summary>
        /// Registered once per type; the same registration is passed to ReturnOctopusJson for every
        /// response.
        /// </summary>
        static readonly OctopusJsonRegistration<DashboardResource> resultRegistration =
            RegisterReturnedResponse<DashboardResource>(HttpStatusCode.OK);

        readonly IOctopusRelationalStore store;
        readonly IDashboardBuilder dashboardBuilder;
        readonly TenantTagMatcher tenantTagMatcher;
        readonly LoadDashboardConfiguration dashboardConfiguration;

        protected override Permission ActionLevelPermission => Permission.None;

        public DashboardViewAction(
            IOctopusRelationalStore store,
            IDashboardBuilder dashboardBuilder,
            TenantTagMatcher tenantTagMatcher,
            LoadDashboardConfiguration dashboardConfiguration)
        {
            this.store = store;
            this.dashboardBuilder = dashboardBuilder;
            this.tenantTagMatcher = tenantTagMatcher;
            this.dashboardConfiguration = dashboardConfiguration;
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            // True only when showAll is present and converts to true; if it is absent, the value
            // is false.
            var showAll = Request.Query.showAll.HasValue &&
                          (bool)Request.Query.showAll;

            var dashboard = dashboardConfiguration.Load(OctopusPrincipal.Id, showAll);

            if (Request.Query.projectId.HasValue)
            {
                using (var transaction = store.BeginTransaction())
                {
                        // The project is loaded by the supplied id, and the stored entity's Id is
                        // used in the filter.
                        var project = transaction.Load<Project>((string)Request.Query.projectId);

                        // Replaces the saved project selection with this single project.
                        dashboard.IncludedProjectIds.ReplaceAll(new[] { project.Id });
                }
            }

            if (Request.Query.releaseId.HasValue)
            {
                using (var transaction = store.BeginTransaction())
                {
                    var release = transaction.Load<Release>((string)Request.Query.releaseId);

                    dashboard.IncludedReleaseIds.ReplaceAll(new[] { release.Id });
                }
            }

            if (Request.Query.selectedTenants.HasValue)
            {
                // Splits on commas without trimming, so "A,B" gives two ids, but "A, B" keeps the
                // leading space on " B".
                dashboard.IncludedTenantIds.ReplaceAll(((string)Request.Query.selectedTenants).Split(','));
            }

            if (Request.Query.selectedTags.HasValue)
            {
                dashboard.IncludedTenantTags.ReplaceAll(((string)Request.Query.selectedTags).Split(','));
            }

            // Defaults to false when the parameter is absent.
            var highestLatestVersionPerProjectAndEnvironment = this.QueryString<bool>("highestLatestVersionPerProjectAndEnvironment", false);

            // The builder receives the narrowed filter together with the caller's id.
            return ReturnOctopusJson(
                resultRegistration,
                this,
                dashboardBuilder.BuildDashboard(dashboard, OctopusPrincipal.Id, tenantTagMatcher, highestLatestVersionPerProjectAndEnvironment));
        }
    }
}
