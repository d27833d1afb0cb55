/*
 * Builds a short-lived signed JSON Web Token for calls to the support link service. The issuer is
 * the server's base URL, the subject is the installation id, and the user's email goes in an email
 * claim. The audience is the signing key's registration id. The token is valid from now until five
 * minutes later, using the injected TimeProvider.
 */
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Signing;
using Octopus.Core.Features.Licensing;

namespace Octopus.Core.Model.SupportRequests.Rules.WhenASupportRequestIsCreated
{
    public class SupportLinkAuthTokenCreator : ISupportLinkAuthTokenCreator
    {
        private readonly IInstallationIdProvider installationIdProvider;
        private readonly IServerUrlConfiguration serverUrlConfiguration;
        private readonly TimeProvider timeProvider;
        /// <summary>
        /// The token lifetime in minutes, counted from the moment of creation.
        /// </summary>
        private const int TokenExpiryMinutes = 5;

        public SupportLinkAuthTokenCreator(
            IInstallationIdProvider installationIdProvider,
            IServerUrlConfiguration serverUrlConfiguration,
            TimeProvider timeProvider)
        {
            this.installationIdProvider = installationIdProvider;
            this.serverUrlConfiguration = serverUrlConfiguration;
            this.timeProvider = timeProvider;
        }

        public string CreateAuthenticationToken(SupportLinkPublishingSigningKey signingKey, string userEmail)
        {
            // Trims trailing slashes, so a base URL ending in "/" gives an issuer without the
            // slash.
            var issuer = serverUrlConfiguration.BaseUrl.AbsoluteUri.Trim('/');

            var identity = new ClaimsIdentity([
                new Claim(JwtRegisteredClaimNames.Sub, installationIdProvider.GetInstallationId().ToString()),
                new Claim(ClaimTypes.Email, userEmail)
            ]);

            // Reads the time from TimeProvider so tests can fix the clock. NotBefore and Expires
            // come from this one value.
            var now = timeProvider.GetUtcNow();
            var expires = now.AddMinutes(TokenExpiryMinutes);

            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Subject = identity,
                Audience = signingKey.RegistrationId,
                NotBefore = now.UtcDateTime,
                Expires = expires.UtcDateTime,
                SigningCredentials = signingKey.GenerateSigningCredentials()
            };

            // Turns off the handler's own default times, so the token's times come only from the
            // descriptor.
            var tokenHandler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };
            return tokenHandler.CreateToken(tokenDescriptor);
        }
    }
}
