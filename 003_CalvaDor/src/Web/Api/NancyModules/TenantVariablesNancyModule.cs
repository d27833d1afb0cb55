/*
 * Registers one space-scoped read route that returns every tenant variable through a custom
 * responder typed with the tenant variable resource, rather than through a generic list action.
 */
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.NancyModules
{
    public class TenantVariablesNancyModule : OctopusNancyModule
    {
        public TenantVariablesNancyModule() : base(RouteScoping.Space)
        {
            Get["/tenantvariables/all"] = () => this.CustomAction<TenantVariableResource, TenantVariablesAllResponder>().WithDescription("Lists all of the tenant variables in the supplied Octopus Deploy Space. The results will be sorted alphabetically by id.");
        }
    }
}
