/*
 * Issues signed JSON Web Tokens for a user. A private key from the signing key cache is converted
 * into a security key. The token's subject is the user's identification token, its issue,
 * not-before and expiry times come from the injected clock, and its issuer, audience and algorithm
 * come from configuration. A missing key or any exception comes back as a failed result instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Data.Model.User;
using Octopus.Time;

namespace Octopus.Core.Authentication;

public class AccessTokenGenerator : IAccessTokenGenerator
{
    readonly IAccessTokenConfiguration accessTokenConfiguration;
    readonly ISigningKeyCache signingKeyCache;
    readonly IPrivateSigningKeyConverter privateSigningKeyConverter;
    readonly IClock clock;

    public AccessTokenGenerator(IAccessTokenConfiguration accessTokenConfiguration, ISigningKeyCache signingKeyCache, IPrivateSigningKeyConverter privateSigningKeyConverter, IClock clock)
    {
        this.accessTokenConfiguration = accessTokenConfiguration;
        this.signingKeyCache = signingKeyCache;
        this.privateSigningKeyConverter = privateSigningKeyConverter;
        this.clock = clock;
    }

    /// <summary>
    /// A null expiry skips the capping in GetExpiryTime, so this overload always uses the
    /// configured lifetime.
    /// </summary>
    public async Task<AccessTokenGenerationResult> GenerateAccessToken(IUser user, CancellationToken cancellationToken)
        => await GenerateAccessToken(user, null, cancellationToken);

    public async Task<AccessTokenGenerationResult> GenerateAccessToken(IUser user, DateTimeOffset? expiry, CancellationToken cancellationToken)
    {
        try
        {
            await Task.CompletedTask;

            var tokenHandler = new JsonWebTokenHandler();
            var signingKey = signingKeyCache.GetPrivateKeyForSigning();
            // No token can be signed without a key, so this returns a failure before any
            // descriptor is built.
            if (signingKey == null)
                return AccessTokenGenerationResult.Failed("No signing key could be found to sign access token with");

            var signingSecurityKey = privateSigningKeyConverter.ConvertToPrivateSecurityKey(signingKey);

            // One clock reading feeds IssuedAt, NotBefore and Expires, so the three times agree
            // exactly.
            var currentUtcTime = clock.GetUtcTime().UtcDateTime;
            var expiryTime = GetExpiryTime(expiry, currentUtcTime);

            // AccessTokenValidator parses the sub claim back as a Guid to look the user up, so
            // IdentificationToken must render as a Guid string.
            var securityTokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(new[]
                {
                    new Claim("sub", user.IdentificationToken.ToString())
                }),
                Expires = currentUtcTime.Add(expiryTime),
                IssuedAt = currentUtcTime,
                NotBefore = currentUtcTime,
                SigningCredentials = new SigningCredentials(
                    signingSecurityKey,
                    accessTokenConfiguration.SigningAlgorithm),

                Issuer = accessTokenConfiguration.Issuer,
                Audience = accessTokenConfiguration.Audience,

                // Unique ID for this token, as described by the specification in RFC7519.
                // This is needed to make tokens created at exactly the same time unique, as JWT expiry only allows date/time granularity to the second.
                Claims = new Dictionary<string, object> { { "jti", Guid.NewGuid().ToString("N") } }
            };

            // The returned AccessToken carries the lifetime as a duration, not the absolute expiry
            // time written into the token.
            return AccessTokenGenerationResult.Success(new AccessToken(
                tokenHandler.CreateToken(securityTokenDescriptor),
                expiryTime));
        }
        catch (Exception e)
        {
            // Exceptions from key conversion or token creation become a failed result that carries
            // only the exception message.
            return AccessTokenGenerationResult.Failed(e.Message);
        }
    }

    /// <summary>
    /// Caps a requested absolute expiry at the configured lifetime. With a configured lifetime of
    /// one hour at 10:00 UTC, an expiry of 10:30 gives 30 minutes and an expiry of 13:00 gives one
    /// hour.
    /// </summary>
    TimeSpan GetExpiryTime(DateTimeOffset? expiry, DateTime currentUtcTime)
    {
        if (!expiry.HasValue)
            return accessTokenConfiguration.ExpiryTime;

        // The clock value is a UTC DateTime, so it converts to a DateTimeOffset with zero offset
        // before the subtraction.
        var expiryDuration = expiry.Value - currentUtcTime;
        return expiryDuration >= accessTokenConfiguration.ExpiryTime
            ? accessTokenConfiguration.ExpiryTime
            : expiryDuration;
    }
}
