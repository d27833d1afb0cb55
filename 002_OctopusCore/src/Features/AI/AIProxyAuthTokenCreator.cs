/*
 * Builds a short-lived signed JSON Web Token that identifies this server installation to the AI
 * proxy. The issuer is the server's base URL, the audience is the registration id carried by the
 * signing key, and the single subject claim is the installation id. The token is valid from the
 * injected clock's current UTC time until five minutes later, and it is signed with credentials
 * produced by the key.
 */
using System;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Signing;
using Octopus.Core.Features.Licensing;
using Octopus.Time;

namespace Octopus.Core.Features.AI
{
    public class AIProxyAuthTokenCreator : IAIProxyAuthTokenCreator
    {
        private readonly IInstallationIdProvider installationIdProvider;
        private readonly IServerUrlConfiguration serverUrlConfiguration;
        private readonly IClock clock;
        private const int TokenExpiryMinutes = 5;

        public AIProxyAuthTokenCreator(
            IInstallationIdProvider installationIdProvider,
            IServerUrlConfiguration serverUrlConfiguration,
            IClock clock)
        {
            this.installationIdProvider = installationIdProvider;
            this.serverUrlConfiguration = serverUrlConfiguration;
            this.clock = clock;
        }

        public string CreateAuthenticationToken(AIProxySigningKey signingKey)
        {
            // Trailing slashes are trimmed so the issuer never ends in '/', even though the
            // AbsoluteUri of a root URL always does.
            var issuer = serverUrlConfiguration.BaseUrl.AbsoluteUri.Trim('/');
            var audience = signingKey.RegistrationId;
            var subject = new ClaimsIdentity([new Claim("sub", installationIdProvider.GetInstallationId().ToString())]);
            // Despite its name, this is the issuance instant: it becomes NotBefore, and the expiry
            // is derived five minutes after it.
            var tokenExpiry = clock.GetUtcTime();
            var tokenValidityPeriod = tokenExpiry.AddMinutes(TokenExpiryMinutes);

            var securityTokenDescriptor = new SecurityTokenDescriptor
            {
                Issuer = issuer,
                Subject = subject,
                Audience = audience,
                NotBefore = tokenExpiry.UtcDateTime,
                Expires = tokenValidityPeriod.UtcDateTime,
                SigningCredentials = signingKey.GenerateSigningCredentials()
            };

            // Default times are turned off so the handler does not fill in its own times;
            // NotBefore and Expires come only from the clock value above.
            var tokenHandler = new JsonWebTokenHandler
            {
                SetDefaultTimesOnTokenCreation = false
            };

            var token = tokenHandler.CreateToken(securityTokenDescriptor);
            return token;
        }
    }
}
