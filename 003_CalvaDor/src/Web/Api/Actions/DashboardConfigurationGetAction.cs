/*
 * Returns the calling user's dashboard configuration as JSON with a 200 OK response. The
 * configuration is loaded by the principal's id, then mapped synchronously to a
 * DashboardConfigurationResource.
 */
using Nancy;
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Web.Api.Components;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class DashboardConfigurationGetAction : CustomActionResponder<DashboardConfigurationGetAction>
    {
        readonly LoadDashboardConfiguration dashboardConfiguration;

        public DashboardConfigurationGetAction(LoadDashboardConfiguration dashboardConfiguration)
        {
            this.dashboardConfiguration = dashboardConfiguration;
        }

        /// <summary>
        /// No action-level permission is required, because the data read is keyed to the caller's
        /// own id.
        /// </summary>
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // The lookup is keyed on the signed-in principal's id, so callers read their own
            // configuration.
            var dashboardConfig = dashboardConfiguration.Load(OctopusPrincipal.Id, false);

            return resultRegistration.ReturnOctopusJson(this, ResourceMapper.ConvertTo<DashboardConfigurationResource>(dashboardConfig, ResourceMapperMode.Synchronous));
        }

        /// <summary>
        /// The response shape is registered once per type, so every call returns 200 OK with this
        /// resource.
        /// </summary>
        static readonly OctopusJsonRegistration<DashboardConfigurationResource> resultRegistration = RegisterReturnedResponse<DashboardConfigurationResource>(HttpStatusCode.OK);
    }
}
