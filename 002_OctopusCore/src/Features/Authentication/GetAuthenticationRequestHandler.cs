/*
 * Builds the authentication settings shown to clients. Enabled providers are turned into provider
 * elements and sorted. The password-management flag is derived from the providers, and the
 * auto-login, remember-me and API key settings are read from the configuration store. Each listed
 * provider that contributes JavaScript or CSS then gets its asset links with a version query
 * string appended for cache busting.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Versioning;
using Octopus.Core.Features.Authentication.MessageContracts;
using Octopus.Core.Resources.Authentication;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Content;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Authentication
{
    public class GetAuthenticationRequestHandler : IHandleRequest<GetAuthenticationRequest, GetAuthenticationResponse>
    {
        private readonly System.Collections.Generic.IEnumerable<IAuthenticationProvider> authenticationProviders;
        private readonly IAuthenticationConfigurationStore authenticationConfigurationStore;

        public GetAuthenticationRequestHandler(System.Collections.Generic.IEnumerable<IAuthenticationProvider> authenticationProviders,
                                               IAuthenticationConfigurationStore authenticationConfigurationStore)
        {
            this.authenticationProviders = authenticationProviders;
            this.authenticationConfigurationStore = authenticationConfigurationStore;
        }

        public async Task<GetAuthenticationResponse> Handle(GetAuthenticationRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // Username/password providers sort first, then those with FormsLoginEnabled false
            // before true, then by name. For example, a username/password provider comes before
            // any external one, whatever the names are.
            var resource = new AuthenticationResource
            {
                AuthenticationProviders = authenticationProviders.Where(p => p.IsEnabled).Select(p => p.GetAuthenticationProviderElement()).OrderByDescending(p => p.IdentityType == CalvaDor.Extensibility.Authentication.Resources.IdentityType.UsernamePassword).ThenBy(p => p.FormsLoginEnabled).ThenBy(p => p.Name).ToList(),
                AnyAuthenticationProvidersSupportPasswordManagement = authenticationProviders.Any(p => p.IsEnabled && p.SupportsPasswordManagement),
                AutoLoginEnabled = authenticationConfigurationStore.GetIsAutoLoginEnabled(),
                RememberMeEnabled = authenticationConfigurationStore.GetRememberMeEnabled(),
                UserApiKeysEnabled = authenticationConfigurationStore.GetUserApiKeysEnabled(),
                ApiKeyDefaultExpiryDays = authenticationConfigurationStore.GetApiKeyDefaultExpiryDays(),
                ApiKeyMaxExpiryDays = authenticationConfigurationStore.GetApiKeyMaxExpiryDays()
            };

            // A provider is matched to its element by comparing its IdentityProviderName with the
            // element's Name. Providers without a matching element in the list, such as disabled
            // ones, get no links.
            foreach (var authenticationProvider in authenticationProviders)
            {
                var provider = resource.AuthenticationProviders.Find(p => p.Name == authenticationProvider.IdentityProviderName);
                if (provider != null)
                {
                    // A provider may implement both interfaces, and then it gets both kinds of
                    // links.
                    if (authenticationProvider is IContributesJavascript jsContributor)
                        provider.JavascriptLinks = GetJsLinksWithCacheBusting(jsContributor);
                    if (authenticationProvider is IContributesCSS cssContributer)
                        provider.CSSLinks = GetCssLinksWithCacheBusting(cssContributer);
                }
            }

            return new GetAuthenticationResponse(resource);
        }

        /// <summary>
        /// Appends the contributor's version to each CSS URI. For example, "/styles/x.css" with
        /// version 1.2.3 becomes "/styles/x.css?v=1.2.3", so a new build changes the URL and
        /// browsers fetch the file again.
        /// </summary>
        string[] GetCssLinksWithCacheBusting(IContributesCSS cssContributor)
        {
            var version = ToVersion(cssContributor);
            return cssContributor.GetCSSUris().Select(u => u + "?v=" + version).ToArray();
        }

        /// <summary>
        /// Does the same as the CSS variant, for JavaScript URIs.
        /// </summary>
        string[] GetJsLinksWithCacheBusting(IContributesJavascript jsContributor)
        {
            var version = ToVersion(jsContributor);
            return jsContributor.GetJavascriptUris().Select(u => u + "?v=" + version).ToArray();
        }

        /// <summary>
        /// Uses the semantic version of the assembly that defines the contributor's runtime type,
        /// so all links from one assembly carry the same value. The parameter is named for CSS, but
        /// both link kinds use this method.
        /// </summary>
        static string ToVersion(object cssContributor)
        {
            return cssContributor.GetType().Assembly.GetSemanticVersionInfo().SemanticVersion.ToString();
        }
    }
}
