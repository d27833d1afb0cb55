/*
 * Builds the OpenID discovery configuration from the access token and OIDC token settings. A
 * caller may supply an alternative issuer. The issuer is validated first, then used to derive the
 * token and JWKS endpoint URLs. All the remaining lists come straight from the OIDC token
 * configuration.
 */
using System;
using JetBrains.Annotations;
using Octopus.Core.Authentication;

namespace Octopus.Core.Features.OpenIdConfigurations
{
    public class OpenIdConfigurationProvider : IOpenIdConfigurationProvider
    {
        readonly IAccessTokenConfiguration accessTokenConfiguration;
        readonly IOidcTokenConfiguration oidcTokenConfiguration;

        public OpenIdConfigurationProvider([NotNull] IAccessTokenConfiguration accessTokenConfiguration,
            [NotNull] IOidcTokenConfiguration oidcTokenConfiguration)
        {
            this.accessTokenConfiguration = accessTokenConfiguration;
            this.oidcTokenConfiguration = oidcTokenConfiguration;
        }

        public OpenIdConfiguration GetOpenIdConfiguration([CanBeNull] string newIssuer = null)
        {
            // Validation runs before the issuer is used. A malformed value throws
            // ArgumentException instead of producing broken endpoint URLs.
            ValidateNewIssuer(newIssuer);

            // A null or blank value falls back to the configured issuer, which is used untrimmed.
            // A supplied issuer has every trailing '/' removed, so an issuer ending in "//" still
            // gives "{issuer}/token/v1" with a single slash.
            var issuer = string.IsNullOrWhiteSpace(newIssuer) ? accessTokenConfiguration.Issuer : newIssuer.TrimEnd('/');
            return new OpenIdConfiguration(
                issuer,
                $"{issuer}/token/v1",
                $"{issuer}/.well-known/jwks",
                oidcTokenConfiguration.SupportedSubjectTypes,
                oidcTokenConfiguration.SupportedResponseTypes,
                oidcTokenConfiguration.SupportedClaims,
                new[] { oidcTokenConfiguration.SigningAlgorithm },
                oidcTokenConfiguration.SupportedScopes);
        }

        /// <summary>
        /// A blank value is allowed and means "use the default". Any other value must parse as an
        /// absolute URI, so a relative path such as "/auth" is rejected.
        /// </summary>
        static void ValidateNewIssuer(string? newIssuer)
        {
            if (string.IsNullOrWhiteSpace(newIssuer))
            {
                return;
            }

            if (!Uri.TryCreate(newIssuer, UriKind.Absolute, out _))
            {
                throw new ArgumentException("The issuer must be a valid URL", nameof(newIssuer));
            }
        }
    }
}
