/*
 * Issues signed JSON Web Tokens for an OpenID Connect context. GenerateOidcToken gets the subject
 * from the subject generator, takes a private key from the signing key cache and converts it to a
 * security key. It then builds a descriptor whose validity starts at the clock's current UTC time
 * and whose audience is chosen by GetAudience. The claims hold a random token identifier plus
 * whatever each registered custom claim generator adds. A missing key, or any exception thrown
 * inside the try block, comes back as a failed result instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Data;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Time;

namespace Octopus.Core.Authentication;

/// <summary>
/// Represents the result of an OIDC token generation.
/// </summary>
public class OidcTokenGenerationResult : SuccessOrFailureResult<OidcToken>
{
    /// <summary>
    /// The constructor is private, so results can only be made through Success and Failed.
    /// </summary>
    OidcTokenGenerationResult(IResult<OidcToken> result) : base(result)
    {
    }

    public static OidcTokenGenerationResult Success(OidcToken value)
        => new(Result<OidcToken>.Success(value));

    /// <summary>
    /// Takes any number of error messages, so one failure can report several reasons.
    /// </summary>
    public static OidcTokenGenerationResult Failed(params string[] errors)
        => new(Result<OidcToken>.Failed(errors));
}

/// <summary>
/// Provides methods for generating OpenID Connect (OIDC) tokens.
/// </summary>
public class OidcTokenGenerator : IOidcTokenGenerator
{
    readonly IOidcTokenConfiguration oidcTokenConfiguration;
    readonly ISigningKeyCache signingKeyCache;
    readonly IPrivateSigningKeyConverter privateSigningKeyConverter;
    readonly IClock clock;
    readonly IOidcSubjectGenerator subjectGenerator;
    /// <summary>
    /// The generators run in array order on every call. An empty array simply adds no extra claims.
    /// </summary>
    readonly ICustomClaimGenerator[] customClaimGenerators;

    public OidcTokenGenerator(IOidcTokenConfiguration oidcTokenConfiguration, ISigningKeyCache signingKeyCache, IPrivateSigningKeyConverter privateSigningKeyConverter, IClock clock, IOidcSubjectGenerator subjectGenerator, ICustomClaimGenerator[] customClaimGenerators)
    {
        this.oidcTokenConfiguration = oidcTokenConfiguration;
        this.signingKeyCache = signingKeyCache;
        this.privateSigningKeyConverter = privateSigningKeyConverter;
        this.clock = clock;
        this.subjectGenerator = subjectGenerator;
        this.customClaimGenerators = customClaimGenerators;
    }

    public OidcTokenGenerationResult GenerateOidcToken(OpenIdConnectContext context)
    {
        try
        {
            // The subject is computed before the key lookup. An exception from the subject
            // generator becomes a failed result through the catch below.
            var subject = this.subjectGenerator.Generate(context);
            var tokenHandler = new JsonWebTokenHandler();

            var privateKey = this.signingKeyCache.GetPrivateKeyForSigning();
            // Without a key nothing can be signed, so this returns a failure with a fixed message
            // instead of throwing.
            if (privateKey == null)
            {
                return OidcTokenGenerationResult.Failed("No signing key could be found to sign access token with");
            }

            var securityKey = this.privateSigningKeyConverter.ConvertToPrivateSecurityKey(privateKey);
            var lifetimeTimeSpan = oidcTokenConfiguration.ExpiryTime;
            // One timestamp is used for issued-at, not-before and expiry. For example, with a
            // one-hour ExpiryTime and a clock reading of 10:00 UTC, the token is valid from 10:00
            // until 11:00.
            var now = clock.GetUtcTime().UtcDateTime;

            var audience = GetAudience(context);
            var securityTokenDescriptor = new SecurityTokenDescriptor()
            {
                Subject = new ClaimsIdentity([new(JwtRegisteredClaimNames.Sub, subject)]),
                Expires = now.Add(lifetimeTimeSpan),
                IssuedAt = now,
                NotBefore = now,
                SigningCredentials = new SigningCredentials(securityKey, oidcTokenConfiguration.SigningAlgorithm),
                Issuer = oidcTokenConfiguration.Issuer,
                Audience = audience,
                Claims = new Dictionary<string, object> { { JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString("N") } }
            };

            // Apply custom claims.
            // Most of the time there will be no custom claim generators registered.
            foreach (var generator in customClaimGenerators)
            {
                var newClaims = generator.Generate(context);
                foreach (var claim in newClaims)
                {
                    // Dictionary.Add throws on a key that is already present. If a generator
                    // returns the token identifier key, or two generators return the same key, the
                    // catch below turns this into a failed result.
                    securityTokenDescriptor.Claims.Add(claim.Key, claim.Value);
                }
            }

            var tokenResult = new OidcToken(tokenHandler.CreateToken(securityTokenDescriptor), TimeSpan.MinValue);

            return OidcTokenGenerationResult.Success(tokenResult);
        }
        catch (Exception e)
        {
            // Only the exception message is kept; the stack trace and exception type are dropped.
            return OidcTokenGenerationResult.Failed(e.Message);
        }
    }

    /// <summary>
    /// Starts from the configured audience. It is replaced only when the context is an account,
    /// SMTP or feed context and that context supplies a non-empty audience. Any other context type
    /// keeps the configured value.
    /// </summary>
    string GetAudience(OpenIdConnectContext context)
    {
        var audience = oidcTokenConfiguration.Audience;

        switch (context)
        {
            case AccountOpenIdConnectContext accountContext:
            {
                // A null details object or a null or empty audience leaves the configured default
                // in place.
                if (accountContext.OidcAccountDetails is not null && !string.IsNullOrEmpty(accountContext.OidcAccountDetails.Audience))
                    audience = accountContext.OidcAccountDetails.Audience;

                break;
            }
            case SmtpOpenIdConnectContext smtpContext:
            {
                if (!string.IsNullOrEmpty(smtpContext.Audience))
                    audience = smtpContext.Audience;

                break;
            }
            case FeedOpenIdConnectContext feedContext:
            {
                if (feedContext.OidcFeedDetails is not null && !string.IsNullOrEmpty(feedContext.OidcFeedDetails.Audience))
                    audience = feedContext.OidcFeedDetails.Audience;

                break;
            }
        }

        return audience;
    }
}
