/*
 * Supplies the OIDC token and discovery settings. The issuer comes from the stored configuration,
 * or from the server base URL when none is set, and the audience is derived from the issuer. Every
 * other value is read from the shared static settings in OidcStaticTokenConfiguration.
 */
using System;
using Octopus.Core.Configuration;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure;
using Octopus.Versioning;

namespace Octopus.Core.Authentication
{
    public class OidcTokenConfiguration : IOidcTokenConfiguration
    {
        readonly IAuthenticationConfigurationStore authenticationConfigurationStore;
        readonly IServerUrlConfiguration serverUrlConfiguration;

        public OidcTokenConfiguration(IAuthenticationConfigurationStore authenticationConfigurationStore, IServerUrlConfiguration serverUrlConfiguration)
        {
            this.authenticationConfigurationStore = authenticationConfigurationStore;
            this.serverUrlConfiguration = serverUrlConfiguration;
        }

        public string[] SupportedScopes => OidcStaticTokenConfiguration.SupportedScopes;

        public string Audience => System.Text.RegularExpressions.Regex.Replace(Issuer, @"^https?://", "");

        public string Issuer
        {
            get
            { 
                // The issuer is read on every access, so a change in the store takes effect
                // without recreating this object.
                var issuer = authenticationConfigurationStore.GetOpenIdConnectIssuerUrl();
                if (string.IsNullOrEmpty(issuer))
                    return serverUrlConfiguration.BaseUrl.AbsoluteUri.TrimEnd('/');
                return issuer.TrimEnd('/');
            }
        }

        public TimeSpan ExpiryTime => OidcStaticTokenConfiguration.ExpiryTime;

        public string SigningAlgorithm => "RS256";
        public string[] SupportedClaims => OidcStaticTokenConfiguration.SupportedClaims;

        public string[] SupportedSubjectTypes => OidcStaticTokenConfiguration.SupportedSubjectTypes;

        public string[] SupportedResponseTypes => OidcStaticTokenConfiguration.SupportedResponseTypes;
    }
    
    
    /// <summary>
    /// These fields are shared by every caller; OpenIdTokenLogger uses SupportedClaims and
    /// OtherDefaultClaims to decide which claims to leave out of its log.
    /// </summary>
    public static class OidcStaticTokenConfiguration
    {
        public static string[] SupportedScopes = ["openid"];
        public static TimeSpan ExpiryTime = TimeSpan.FromMinutes(60);
        public static string[] SupportedClaims = [
            "sub",
            "aud",
            "exp",
            "iat",
            "iss",
            "iat",
            "nbf"
        ];
        
        /// <summary>
        /// The jti claim is not advertised in SupportedClaims, but it is listed here so the logger
        /// treats it as a standard claim.
        /// </summary>
        public static string[] OtherDefaultClaims = ["jti"];
        public static string[] SupportedSubjectTypes = ["public", "pairwise"];
        public static string[] SupportedResponseTypes = ["id_token"];
    }
}
