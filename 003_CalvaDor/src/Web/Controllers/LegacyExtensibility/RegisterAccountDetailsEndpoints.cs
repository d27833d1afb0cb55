/*
 * Registers one space-scoped route per IAccountDetailsEndpoint, each handled by
 * AccountDetailsEndpointWrapper closed over that endpoint's runtime type.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class RegisterAccountDetailsEndpoints : RegistersEndpoints
    {
        public RegisterAccountDetailsEndpoints(IEnumerable<IAccountDetailsEndpoint> endpoints)
        {
            foreach (var endpoint in endpoints)
            {
                var endpointType = typeof(AccountDetailsEndpointWrapper<>).MakeGenericType(endpoint.GetType());
                // For example, Route "verify" with a null Method registers GET
                // /accounts/{id}/verify under the "Accounts" group.
                Add(endpoint.Method ?? "GET", $"/accounts/{{id}}/{endpoint.Route}", RouteCategory.SpaceScoped, endpointType, new SecuredEndpointInvocation(), endpoint.Description, "Accounts");
            }
        }
    }
}
