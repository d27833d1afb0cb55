/*
 * Publishes one system-scoped route that lists the authentication providers able to look up
 * external security groups, with the work done by its responder.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.Web.Api.Actions;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.NancyModules
{
    [ExcludeFromCodeCoverage]
    public class ExternalSecurityGroupsNancyModule : OctopusNancyModule
    {
        public ExternalSecurityGroupsNancyModule()
            : base(RouteScoping.System)
        {
            Get["/externalsecuritygroupproviders"] = () => this.CustomAction<ListProvidersThatSupportExternalSecurityGroupsResponder>()
                .WithDescription("Lists the authentication providers that support external group lookups.");
        }
    }
}
