/*
 * Builds a short-lived signed JSON Web Token for calls to the OctoToggle service. The issuer is
 * the server's base URL, the subject is the installation id, and the audience is the signing key's
 * registration id. The token is valid from now for five minutes and is signed with credentials
 * produced by the key passed in.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Configuration;
using Octopus.Core.Model.Signing;
using Octopus.Core.Features.Licensing;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale;

public class OctoToggleAuthTokenCreator : IOctoToggleAuthTokenCreator
{
    private readonly IInstallationIdProvider installationIdProvider;
    private readonly IServerUrlConfiguration serverUrlConfiguration;
    private readonly TimeProvider timeProvider;

    /// <summary>
    /// Lifetime of each token in minutes; anything holding a token longer than this will be sending
    /// an expired one.
    /// </summary>
    private const int TokenExpiryMinutes = 5;
    public OctoToggleAuthTokenCreator(
        IInstallationIdProvider installationIdProvider,
        IServerUrlConfiguration serverUrlConfiguration,
        TimeProvider timeProvider)
    {
        this.installationIdProvider = installationIdProvider;
        this.serverUrlConfiguration = serverUrlConfiguration;
        this.timeProvider = timeProvider;
    }

    public string CreateAuthenticationToken(FeatureTogglePublishingSigningKey signingKey)
    {
        var issuer = serverUrlConfiguration.BaseUrl.AbsoluteUri.Trim('/');
        var subject = new ClaimsIdentity(new List<Claim>
        {
            new("sub", installationIdProvider.GetInstallationId().ToString())
        });

        // NotBefore and Expires both derive from this single reading of the injected TimeProvider,
        // so they are exactly TokenExpiryMinutes apart.
        var now = timeProvider.GetUtcNow();
        var expiry = now.AddMinutes(TokenExpiryMinutes);

        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Subject = subject,
            Audience = signingKey.RegistrationId,
            NotBefore = now.UtcDateTime,
            Expires = expiry.UtcDateTime,
            SigningCredentials = signingKey.GenerateSigningCredentials()
        };

        // With default times turned off the handler adds no time values of its own, so the token's
        // times are only the NotBefore and Expires set above.
        var tokenHandler = new JsonWebTokenHandler { SetDefaultTimesOnTokenCreation = false };

        return tokenHandler.CreateToken(tokenDescriptor);
    }
}
