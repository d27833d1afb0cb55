/*
 * Builds signed JSON Web Tokens for GitHub App calls. Both public methods go through CreateToken.
 * An authentication token carries the registration id as its subject claim, while a registration
 * token has no subject. CreateToken takes its times from the clock and its lifetime, issuer,
 * audience and algorithm from the configuration. It signs with the cache's private key after
 * converting it to a security key. When the license-validation toggle is on and the current
 * license gives a serial number hash, that hash is added as a license_hash claim.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Time;

namespace Octopus.Core.Features.GitHub;

public class GitHubAppAuthTokenGenerator : IGitHubAppAuthTokenGenerator
{
    const int TokenExpiryMinutes = 5;

    readonly ISigningKeyCache signingKeyCache;
    readonly IPrivateSigningKeyConverter privateKeyConverter;
    readonly IGitHubAppAuthTokenConfiguration configuration;
    readonly IClock clock;
    readonly ICachedLicenseChecker licenseChecker;
    readonly GitHubAppValidateLicenseDuringRegistrationFeatureToggle validateLicenseDuringRegistrationFeatureToggle;

    public GitHubAppAuthTokenGenerator(ISigningKeyCache signingKeyCache, IPrivateSigningKeyConverter privateKeyConverter, IGitHubAppAuthTokenConfiguration configuration, IClock clock, ICachedLicenseChecker licenseChecker, GitHubAppValidateLicenseDuringRegistrationFeatureToggle validateLicenseDuringRegistrationFeatureToggle)
    {
        this.signingKeyCache = signingKeyCache;
        this.privateKeyConverter = privateKeyConverter;
        this.configuration = configuration;
        this.clock = clock;
        this.licenseChecker = licenseChecker;
        this.validateLicenseDuringRegistrationFeatureToggle = validateLicenseDuringRegistrationFeatureToggle;
    }

    public async Task<string> GenerateAuthenticationToken(GitHubAppRegistrationId registrationId, CancellationToken cancellationToken)
    {
        return await CreateToken(registrationId, cancellationToken);
    }

    public async Task<string> GenerateRegistrationToken(CancellationToken cancellationToken)
    {
        // Passing null leaves the token without a subject claim.
        return await CreateToken(null, cancellationToken);
    }

    async Task<string> CreateToken(GitHubAppRegistrationId? registrationId, CancellationToken cancellationToken)
    {
        // The registration id is bound to the token as its subject when one is given.
        var subjectClaimsIdentity = registrationId is not null ? new ClaimsIdentity([new Claim(JwtRegisteredClaimNames.Sub, registrationId.Value)]) : null;
        // With a configured expiry of 5 minutes, a token made at 12:00:00 UTC gets NotBefore
        // 12:00:00 and Expires 12:05:00.
        var now = clock.GetUtcTime();
        var expiry = now.AddMinutes(configuration.ExpiryMinutes);
        // The key is fetched for each token, so whichever key the cache holds at that moment does
        // the signing.
        var signingKey = signingKeyCache.GetPrivateKeyForSigning();
        var securityKey = privateKeyConverter.ConvertToPrivateSecurityKey(signingKey);
        var tokenDescriptor = new SecurityTokenDescriptor
        {
            Issuer = await configuration.GetIssuer(cancellationToken),
            Subject = subjectClaimsIdentity,
            Audience = configuration.Audience,
            NotBefore = now.UtcDateTime,
            Expires = expiry.UtcDateTime, // The expiry of the JWT.
            SigningCredentials = new SigningCredentials(securityKey, configuration.SecurityAlgorithm)
        };

        // The toggle is read on every call, so its current state decides each token.
        if (await validateLicenseDuringRegistrationFeatureToggle.IsEnabled(cancellationToken))
        {
            var licenseHash = licenseChecker.CheckCurrentLicense().GetSerialNumberHash();
            if (licenseHash is not null)
            {
                // Claims is set only here, so tokens made with the toggle off, or with no hash,
                // carry only the descriptor's standard fields.
                tokenDescriptor.Claims = new Dictionary<string, object>
                {
                    { "license_hash", licenseHash }
                };
            }
        }

        var tokenHandler = new JsonWebTokenHandler
        {
            //Allow times to be customised so we don't get complaints about the token being issued in the future
            SetDefaultTimesOnTokenCreation = false
        };

        // The handler signs the descriptor with the configured algorithm and returns the compact
        // serialized token string.
        var tokenString = tokenHandler.CreateToken(tokenDescriptor);
        return tokenString;
    }
}
