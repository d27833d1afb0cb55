/*
 * Checks an incoming access token and resolves the user it belongs to. The token is first parsed
 * without verification to read its subject Guid. A caller-supplied lookup turns that Guid into a
 * user, and the user's own ValidateAccessToken check is applied to the issue time. Only after that
 * does the handler check signature, issuer, audience, lifetime and algorithm against configuration
 * and the cached public keys.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Data.Model.User;

namespace Octopus.Core.Authentication;

public class AccessTokenValidator : IAccessTokenValidator
{
    readonly IAccessTokenConfiguration accessTokenConfiguration;
    readonly ISigningKeyCache signingKeyCache;
    readonly IPublicSigningKeyConverter publicSigningKeyConverter;

    public AccessTokenValidator(IAccessTokenConfiguration accessTokenConfiguration, ISigningKeyCache signingKeyCache, IPublicSigningKeyConverter publicSigningKeyConverter)
    {
        this.accessTokenConfiguration = accessTokenConfiguration;
        this.signingKeyCache = signingKeyCache;
        this.publicSigningKeyConverter = publicSigningKeyConverter;
    }

    public async Task<AccessTokenValidationResult> ValidateAccessToken(string token, Func<Guid, CancellationToken, Task<IUser?>> getUserFromIdentificationToken, CancellationToken cancellationToken)
    {
        try
        {
            var tokenHandler = new JsonWebTokenHandler();
            var parsedToken = tokenHandler.ReadJsonWebToken(token);

            // A subject that is not a Guid, which is the form the generator writes, fails without
            // a message.
            if (!Guid.TryParse(parsedToken.Subject, out var identificationToken))
                return AccessTokenValidationResult.Failed();

            var userFromToken = await getUserFromIdentificationToken(identificationToken, cancellationToken);

            if (userFromToken == null)
                return AccessTokenValidationResult.Failed();

            // The user decides whether a token issued at this time is still acceptable, so a token
            // can be refused for one user before any signature check.
            if (!userFromToken.ValidateAccessToken(parsedToken.IssuedAt))
                return AccessTokenValidationResult.Failed();

            // Every cached public key is offered, so a token signed with any of them can pass.
            // Select is deferred, so each key is converted when the handler enumerates the keys.
            var publicKeys = signingKeyCache.GetPublicKeysForValidation().Select(publicSigningKeyConverter.ConvertToPublicSecurityKey);

            // ClockSkew widens the lifetime window, and ValidAlgorithms accepts only the single
            // algorithm that the generator signs with.
            var validationParameters = new TokenValidationParameters
            {
                RequireExpirationTime = true,
                RequireSignedTokens = true,

                ValidateIssuer = true,
                ValidIssuer = accessTokenConfiguration.Issuer,

                ValidateIssuerSigningKey = true,
                IssuerSigningKeys = publicKeys,

                ValidateLifetime = true,
                ClockSkew = accessTokenConfiguration.MaximumClockSkew,

                ValidateAudience = true,
                ValidAudience = accessTokenConfiguration.Audience,

                ValidAlgorithms = new[] { accessTokenConfiguration.SigningAlgorithm }
            };

            var validationResult = await tokenHandler.ValidateTokenAsync(token, validationParameters);

            // Tokens lacking the jti claim, which AccessTokenGenerator always adds, are rejected.
            if (!validationResult.Claims.ContainsKey("jti"))
                return AccessTokenValidationResult.Failed();

            if (!validationResult.IsValid)
                return AccessTokenValidationResult.Failed(validationResult.Exception.Message);

            return AccessTokenValidationResult.Success(userFromToken, parsedToken);
        }
        catch (Exception e)
        {
            // ReadJsonWebToken throws on a malformed token; that exception, and any from the user
            // lookup, ends here as a failure carrying its message.
            return AccessTokenValidationResult.Failed(e.Message);
        }
    }
}
