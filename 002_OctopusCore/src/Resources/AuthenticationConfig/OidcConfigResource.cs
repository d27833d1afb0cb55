/*
 * Holds an optional OIDC issuer URL override. The parameterless constructor leaves it null, and
 * the other constructor sets it directly.
 */
using System.ComponentModel;

namespace Octopus.Core.Resources.AuthenticationConfig
{
    public class OidcConfigResource
    {
        public OidcConfigResource()
        {
        }

        public OidcConfigResource(string? oidcIssuerUrl)
        {
            OidcIssuerUrl = oidcIssuerUrl;
        }

        [DisplayName("OIDC Issuer Url")]
        [Description("If set, overrides the default issuer URL on OIDC tokens")]
        public string? OidcIssuerUrl { get; set; }
    }
}
