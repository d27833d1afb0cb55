/*
 * Describes the enabled authentication providers for an API request and checks no permission.
 * ExecuteRegistered builds an ordered list of provider elements, then walks all providers again.
 * For each provider whose identity provider name matches a listed element, it attaches script and
 * stylesheet links tagged with the semantic version of the provider's assembly. The resource is
 * returned as JSON with status OK.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Versioning;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Content;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Api.Actions.Authentication
{
    public class AuthenticationResponder : CustomActionResponder<AuthenticationResponder>
    {
        private static readonly OctopusJsonRegistration<AuthenticationResource> ResultRegistration =
            RegisterReturnedResponse<AuthenticationResource>(Nancy.HttpStatusCode.OK);

        private readonly IEnumerable<IAuthenticationProvider> authenticationProviders;
        private readonly IAuthenticationConfigurationStore authenticationConfigurationStore;

        public AuthenticationResponder(IEnumerable<IAuthenticationProvider> authenticationProviders,
            IAuthenticationConfigurationStore authenticationConfigurationStore)
        {
            this.authenticationProviders = authenticationProviders;
            this.authenticationConfigurationStore = authenticationConfigurationStore;
        }

        protected override Octopus.Core.Resources.Permission ActionLevelPermission =>
            Core.Resources.Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            // Descending on a bool puts Internal identity providers first, because true sorts
            // after false. Next come providers with forms login off before those with it on, then
            // names in alphabetical order.
            var resource = new AuthenticationResource
            {
                AuthenticationProviders = authenticationProviders
                    .Where(p => p.IsEnabled)
                    .Select(p => p.GetAuthenticationProviderElement())
                    .OrderByDescending(p => p.IdentityType == IdentityType.Internal)
                    .ThenBy(p => p.FormsLoginEnabled)
                    .ThenBy(p => p.Name)
                    .ToList(),
                AnyAuthenticationProvidersSupportPasswordManagement = authenticationProviders.Any(p => p.IsEnabled && p.SupportsPasswordManagement),
                AutoLoginEnabled = authenticationConfigurationStore.GetIsAutoLoginEnabled()
            };

            // Disabled providers find no element, since only enabled ones were listed. Find
            // returns the first name match, so if two elements share a name only the first is
            // given links.
            foreach (var authenticationProvider in authenticationProviders)
            {
                var providerElement = resource.AuthenticationProviders.Find(p => p.Name == authenticationProvider.IdentityProviderName);

                if (providerElement != null)
                {
                    if (authenticationProvider is IContributesJavascript jsContributor)
                    {
                        var javascriptLinks = GetJsLinksWithCacheBusting(jsContributor);
                        providerElement.JavascriptLinks = javascriptLinks;
                    }
                    
                    if (authenticationProvider is IContributesCSS cssContributor)
                    {
                        var cssLinks = GetCssLinksWithCacheBusting(cssContributor);
                        providerElement.CSSLinks = cssLinks;
                    }
                }
            }

            return ResultRegistration.ReturnOctopusJson(this, resource);
        }

        private string[] GetCssLinksWithCacheBusting(IContributesCSS cssContributor)
        {
            var version = ToVersion(cssContributor);
            // Each URI gets a v query parameter, turning u into u?v=<semantic version>, so the
            // links change whenever that version changes.
            return cssContributor.GetCSSUris().Select(u => $"{u}?v={version}").ToArray();
        }

        private string[] GetJsLinksWithCacheBusting(IContributesJavascript jsContributor)
        {
            var version = ToVersion(jsContributor);
            return jsContributor.GetJavascriptUris().Select(u => $"{u}?v={version}").ToArray();
        }

        /// <summary>
        /// The version comes from the assembly that defines the contributor's runtime type, not
        /// from this assembly.
        /// </summary>
        private static string ToVersion(object cssContributor)
        {
            return cssContributor.GetType().Assembly.GetSemanticVersionInfo().SemanticVersion.ToString();
        }
    }
}
