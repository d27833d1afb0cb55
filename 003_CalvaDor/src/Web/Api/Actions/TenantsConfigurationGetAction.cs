/*
 * Reports whether multi-tenancy is enabled. ExecuteRegistered reads the flag from the injected
 * provider on each call. It returns that flag in a MultiTenancyStatusResource whose self link is
 * the tenant routes' Status route.
 */
using Nancy;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions
{
    public class TenantsConfigurationGetAction : CustomActionResponder<TenantsConfigurationGetAction>
    {
        readonly IIsMultiTenancyEnabledProvider isMultiTenancyEnabledProvider;
        readonly TenantRoutes routes;

        public TenantsConfigurationGetAction(IIsMultiTenancyEnabledProvider isMultiTenancyEnabledProvider, TenantRoutes routes)
        {
            this.isMultiTenancyEnabledProvider = isMultiTenancyEnabledProvider;
            this.routes = routes;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            return Result.ReturnOctopusJson(this, new MultiTenancyStatusResource
            {
                Enabled = isMultiTenancyEnabledProvider.IsMultiTenancyEnabled,
                Links = LinkCollection.Self(routes.Status)
            });
        }

        /// <summary>
        /// Registers the MultiTenancyStatusResource response with HTTP 200. ExecuteRegistered
        /// returns through this registration, and as a static field it is initialised before any
        /// call.
        /// </summary>
        static readonly OctopusJsonRegistration<MultiTenancyStatusResource> Result = RegisterReturnedResponse<MultiTenancyStatusResource>(HttpStatusCode.OK);
    }
}
