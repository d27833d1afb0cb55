/*
 * Builds a dashboard for the current space from comma-separated project and environment ID lists
 * in the query string and returns it as JSON. By default it strips the previous items, unless
 * includePrevious is true.
 */
using System;
using Nancy;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using CalvaDor.Web.Api.Components;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class DynamicDashboardViewAction : CustomActionResponder<DynamicDashboardViewAction>
    {
        private readonly IDashboardBuilder dashboardBuilder;
        private readonly ISpacePartition spacePartition;

        static readonly OctopusJsonRegistration<DashboardResource> resultRegistration = Responder<CustomActionResponseDescriptor<DynamicDashboardViewAction>>.RegisterReturnedResponse<DashboardResource>(HttpStatusCode.OK);

        public DynamicDashboardViewAction(IDashboardBuilder dashboardBuilder, ISpacePartition spacePartition)
        {
            this.dashboardBuilder = dashboardBuilder;
            this.spacePartition = spacePartition;
        }

        protected override Permission ActionLevelPermission => Permission.Unauthenticated;

        protected override IResponseProvider ExecuteRegistered()
        {
            // An absent parameter gives an empty array, and a value such as "p1,p2" gives
            // ["p1","p2"]. The split does not trim, so "p1, p2" keeps a leading space on the
            // second ID.
            string[] projects = !Request.Query.projects.HasValue ? new string[0] : ((string) Request.Query.projects.Value).Split(',');
            string[] environments = !Request.Query.environments.HasValue ? new string[0] : ((string) Request.Query.environments.Value).Split(',');
            var includePrevious = QueryString("includePrevious", false);

            // The configuration is created fresh for each request and scoped to the current space.
            // It is never stored, and it exists only to drive BuildDashboard.
            var config = new DashboardConfiguration(spacePartition.GetSpaceId<DashboardConfiguration>());
            config.IncludedProjectIds.ReplaceAll(projects);
            config.IncludedEnvironmentIds.ReplaceAll(environments);

            var dashboard = dashboardBuilder.BuildDashboard(config);

            // With includePrevious omitted or false, PreviousItems is set to null before
            // serialization, which removes that data from the response.
            if (!includePrevious)
                dashboard.PreviousItems = null;

            return resultRegistration.ReturnOctopusJson(this, dashboard);
        }
    }
}
