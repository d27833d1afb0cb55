/*
 * Returns, as JSON, the group lookup descriptions of the injected authentication providers that
 * support groups. Only enabled providers are asked, and a provider that returns null is left out,
 * so the list can be empty even when such providers exist.
 */
using System.Linq;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.Web.Infrastructure.Api;
using Nancy;
using System.Collections.Generic;

namespace CalvaDor.Web.Api.Actions
{
    public class ListProvidersThatSupportExternalSecurityGroupsResponder : CustomActionResponder<ListProvidersThatSupportExternalSecurityGroupsResponder>
    {
        readonly IEnumerable<IAuthenticationProviderWithGroupSupport> authenticationProvidersWithGroupSupport;

        public ListProvidersThatSupportExternalSecurityGroupsResponder(IEnumerable<IAuthenticationProviderWithGroupSupport> authenticationProvidersWithGroupSupport)
        {
            this.authenticationProvidersWithGroupSupport = authenticationProvidersWithGroupSupport;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // ToList runs the pipeline once here, so GetGroupLookupElement is called once per
            // enabled provider per request.
            var results = authenticationProvidersWithGroupSupport
                .Where(p => p.IsEnabled)
                .Select(p => p.GetGroupLookupElement())
                .Where(x => x != null)
                .ToList();

            return resultRegistration.ReturnOctopusJson(this, results);
        }

        /// <summary>
        /// Held in a static field, so this one 200 response registration is shared by every
        /// instance of the responder.
        /// </summary>
        static readonly OctopusJsonRegistration<IEnumerable<AuthenticationProviderThatSupportsGroups>> resultRegistration = RegisterReturnedResponse<IEnumerable<AuthenticationProviderThatSupportsGroups>>(HttpStatusCode.OK);
    }
}
