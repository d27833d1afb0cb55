/*
 * Proves that tokens signed with a given private key validate against the public keys an issuer
 * publishes. It signs a throwaway JWT with the key, then validates that token against the
 * converted issuer keys. Success returns silently; any validation failure becomes a
 * DomainException carrying the key id and the library's message.
 */
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Authentication;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.Features.Signing;

public interface ISigningKeyValidator
{
    Task ValidateSigningKeys(string issuer, PrivateSigningKey nextSigningKey, PublicSigningKey[] issuerKeys, CancellationToken cancellationToken);
}

public class SigningKeyValidator(IPrivateSigningKeyConverter privateKeyConverter, IPublicSigningKeyConverter publicSigningKeyConverter, IAccessTokenConfiguration accessTokenConfiguration) : ISigningKeyValidator
{
    public async Task ValidateSigningKeys(string issuer, PrivateSigningKey nextSigningKey, PublicSigningKey[] issuerKeys, CancellationToken cancellationToken)
    {
        var privateSecurityKey = privateKeyConverter.ConvertToPrivateSecurityKey(nextSigningKey);
        // The algorithm comes from access token configuration, while validation accepts only
        // PS256, so the token validates only when the configured algorithm is PS256.
        var credentials = new SigningCredentials(privateSecurityKey, accessTokenConfiguration.SigningAlgorithm);

        var handler = new JsonWebTokenHandler();
        // The issuer doubles as the audience, and the validation parameters expect that same value
        // for both, so neither claim can cause a mismatch.
        var tokenDescriptor = CreateTokenDescriptor(issuer, credentials);
        var jwt = handler.CreateToken(tokenDescriptor);

        var securityKeys = ConvertPublicSigningKeysToSecurityKeys(issuerKeys);
        var tokenValidationParameters = CreateTokenValidationParameters(issuer, securityKeys);

        var tokenValidationResult = await handler.ValidateTokenAsync(jwt, tokenValidationParameters);
        if (!tokenValidationResult.IsValid)
        {
            // Exception may be null, in which case the message simply ends after "Validation
            // error: ".
            throw new DomainException("Failed to validate signing key with id " + nextSigningKey.KeyId + ". Validation error: " + tokenValidationResult.Exception?.Message);
        }
    }

    static SecurityTokenDescriptor CreateTokenDescriptor(string issuer, SigningCredentials credentials)
    {
        return new SecurityTokenDescriptor
        {
            Issuer = issuer,
            Audience = issuer,
            SigningCredentials = credentials
        };
    }

    static TokenValidationParameters CreateTokenValidationParameters(string issuer, List<SecurityKey> securityKeys)
    {
        var tokenValidationParameters = new TokenValidationParameters();
        tokenValidationParameters.ValidIssuer = issuer;
        tokenValidationParameters.ValidAudience = issuer;
        tokenValidationParameters.ValidateIssuer = true;
        tokenValidationParameters.ValidateIssuerSigningKey = true;
        // Every published key is tried, so a signature can verify even when the token's key id
        // does not select one.
        tokenValidationParameters.TryAllIssuerSigningKeys = true;
        tokenValidationParameters.IssuerSigningKeys = securityKeys;
        tokenValidationParameters.ValidAlgorithms = ["PS256"];

        return tokenValidationParameters;
    }

    /// <summary>
    /// Converts each published key with the injected public key converter, keeping array order.
    /// </summary>
    List<SecurityKey> ConvertPublicSigningKeysToSecurityKeys(PublicSigningKey[] issuerKeys)
    {
        return issuerKeys.Select(publicSigningKeyConverter.ConvertToPublicSecurityKey).ToList();
    }
}
