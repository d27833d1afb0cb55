/*
 * Holds an optional OIDC issuer URL override; the parameterless constructor leaves it null, the
 * other sets it directly.
 */
using System.ComponentModel;

namespace CalvaDor.Configuration.Authentication;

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
