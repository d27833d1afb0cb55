/*
 * Exchanges an OIDC JWT issued elsewhere for an access token on behalf of a service account.
 * Handle first checks the request's shape and reads the token's claims without verifying them. It
 * parses the command's audience as a GUID identification token to find the service account, then
 * picks the first OIDC identity for that account and issuer whose subject matches. Only after the
 * audience check, and after signature, issuer and lifetime validation against the issuer's OpenID
 * Connect configuration, does it generate the access token, record an audit event and return the
 * token with its lifetime in seconds.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation.Results;
using ValidationFailure = FluentValidation.Results.ValidationFailure;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Octopus.Core.Authentication;
using Octopus.Core.Features.TokenExchange.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServiceAccountOidcIdentities;
using Octopus.Core.Model.Users;
using Octopus.Core.Repositories;
using Octopus.Data.Model.User;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;
using Serilog;

namespace Octopus.Core.Features.TokenExchange;

public class ExchangeOidcTokenForAccessTokenCommandV1Handler : IHandleCommand<
    ExchangeOidcTokenForAccessTokenCommandV1, ExchangeOidcTokenForAccessTokenResponseV1>
{
    readonly IUserQuerier userQuerier;
    readonly IServiceAccountOidcIdentitiesRepository oidcIdentitiesRepository;
    /// <summary>
    /// Supplies a configuration manager per issuer; ValidateTokenAsync takes that issuer's signing
    /// keys from it.
    /// </summary>
    readonly IIssuerOpenIdConnectConfigurationProvider openIdConnectConfigurationProvider;
    readonly IAccessTokenGenerator accessTokenGenerator;
    readonly IEventStore eventStore;
    readonly ILogger systemLog;

    public ExchangeOidcTokenForAccessTokenCommandV1Handler(IUserQuerier userQuerier,
        IServiceAccountOidcIdentitiesRepository oidcIdentitiesRepository,
        IIssuerOpenIdConnectConfigurationProvider openIdConnectConfigurationProvider,
        IAccessTokenGenerator accessTokenGenerator,
        IEventStore eventStore,
        ILogger systemLog)
    {
        this.userQuerier = userQuerier;
        this.oidcIdentitiesRepository = oidcIdentitiesRepository;
        this.openIdConnectConfigurationProvider = openIdConnectConfigurationProvider;
        this.accessTokenGenerator = accessTokenGenerator;
        this.eventStore = eventStore;
        this.systemLog = systemLog;
    }

    public async Task<ExchangeOidcTokenForAccessTokenResponseV1> Handle(
        ExchangeOidcTokenForAccessTokenCommandV1 command, CancellationToken cancellationToken)
    {
        // These three checks reject malformed requests with a DomainValidationException naming the
        // field at fault, unlike the later matching failures, which all end in one generic
        // DomainException.
        if (command.GrantType != OpenIdConnectExtensionGrantTypes.TokenExchange)
        {
            throw new DomainValidationException(new ValidationResult(new[]
            {
                new ValidationFailure(nameof(command.GrantType),
                    $"Grant type must be '{OpenIdConnectExtensionGrantTypes.TokenExchange}'")
            }));
        }

        if (command.SubjectTokenType != OpenIdConnectIssuedTokenTypes.Jwt)
        {
            throw new DomainValidationException(new ValidationResult(new[]
            {
                new ValidationFailure(nameof(command.SubjectTokenType),
                    $"Subject token type must be '{OpenIdConnectIssuedTokenTypes.Jwt}'")
            }));
        }

        var tokenHandler = new JsonWebTokenHandler();

        if (!tokenHandler.CanReadToken(command.SubjectToken))
        {
            throw new DomainValidationException(new ValidationResult(new[]
            {
                new ValidationFailure(nameof(command.SubjectToken), "Subject token type must be a well-formed JWT")
            }));
        }

        // Claims are read here without checking the signature. Issuer, subject and audience only
        // select candidates until ValidateTokenAsync runs further down, and no access token is
        // produced before that validation passes.
        var token = tokenHandler.ReadJsonWebToken(command.SubjectToken);

        // The requested audience must parse as a GUID because it is used as the service account's
        // identification token; "abc" fails here, while any GUID string goes on to the lookup.
        if (!Guid.TryParse(command.Audience, out var identificationToken))
        {
            systemLog.Information("Unable to parse audience {Audience} from OIDC request", command.Audience);
            ThrowNoMatchingIdentitiesForAssertionException(command, token);
        }

        var serviceAccount =
            await userQuerier.GetByIdentificationTokenAsync(identificationToken, cancellationToken);

        if (serviceAccount is null)
        {
            systemLog.Information(
                "Unable to retrieve service account with identification token {IdentificationToken} from OIDC request",
                identificationToken);
            ThrowNoMatchingIdentitiesForAssertionException(command, token);
        }

        // The issuer must be an absolute URI; a bare host such as "example.com" without a scheme
        // fails TryCreate.
        if (!Uri.TryCreate(token.Issuer, UriKind.Absolute, out var issuerUri))
        {
            systemLog.Information("Unable to create url from issuer {Issuer} from OIDC request", token.Issuer);
            ThrowNoMatchingIdentitiesForAssertionException(command, token);
        }

        var matchingOidcIdentities =
            await oidcIdentitiesRepository.GetMatchingOidcIdentities(serviceAccount, issuerUri, cancellationToken);

        // If several identities match, the first one the repository returns wins, and its Name and
        // Id go into the audit event.
        var matchingOidcIdentity = matchingOidcIdentities.FirstOrDefault(oidcIdentity =>
            OidcSubjectMatcher.IsMatch(oidcIdentity.Subject, token.Subject));

        if (matchingOidcIdentity is null)
        {
            systemLog.Information(
                "There is no matching OIDC identity for issuer {Issuer}, identification token {IdentificationToken} and subject {Subject}",
                token.Issuer, identificationToken, token.Subject);
            ThrowNoMatchingIdentitiesForAssertionException(command, token);
        }

        // An identity without its own Audience falls back to the account's identification token as
        // a string. The token must carry exactly one audience equal to that value: ["x"] against
        // "x" passes, while ["x","y"] fails on the count even though "x" is present. The
        // comparison is ordinal, so an upper-case GUID does not equal the lower-case form that
        // Guid.ToString produces.
        var expectedAudience = matchingOidcIdentity.Audience ?? serviceAccount.IdentificationToken.ToString();
        if (token.Audiences.Count() != 1 || token.Audiences.First() != expectedAudience)
        {
            systemLog.Information("There is no audience matching {Audience} for OIDC request", expectedAudience);
            ThrowNoMatchingIdentitiesForAssertionException(command, token);
        }

        // Any exception from the provider is logged and turned into the generic no-match error
        // instead of being propagated.
        BaseConfigurationManager configManager = null;
        try
        {
            configManager = openIdConnectConfigurationProvider.GetConfigurationManager(token.Issuer);
        }
        catch (Exception)
        {
            systemLog.Information(
                "Unable to retrieve configuration manager for issuer {Issuer} from OIDC request",
                token.Issuer);
            ThrowNoMatchingIdentitiesForAssertionException(command, token);
        }

        // Audience validation is off because the exact audience was already checked above. Tokens
        // without an expiry are rejected, and the lifetime check allows 2 minutes of skew: a token
        // that expired 90 seconds ago still passes, while one that expired 3 minutes ago does not.
        var validatedToken = await tokenHandler.ValidateTokenAsync(command.SubjectToken, new TokenValidationParameters
        {
            ConfigurationManager = configManager,
            RequireExpirationTime = true,
            RequireSignedTokens = true,
            ValidateIssuer = true,
            ValidIssuer = token.Issuer,
            ValidateIssuerSigningKey = true,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(2),
            ValidateAudience = false,
        });

        if (!validatedToken.IsValid)
        {
            // The validation exception's message goes only to the log; the caller gets the generic
            // no-match error.
            systemLog.Information("Invalid token from OIDC request: {Exception}", validatedToken.Exception.Message);
            ThrowNoMatchingIdentitiesForAssertionException(command, token);
        }

        // A generation failure after a successful match raises its own DomainException naming the
        // assertions, so callers can tell it apart from a no-match.
        var accessTokenResult = await accessTokenGenerator.GenerateAccessToken(serviceAccount, cancellationToken);
        if (!accessTokenResult.IsSuccess)
        {
            systemLog.Information(
                "An access token for a valid OIDC token could not be generated. This is unexpected. Issuer: {Issuer}, Subject: {Subject}, Audience: '{Audience}'. Access token generation error: {Error}",
                token.Issuer,
                token.Subject,
                command.Audience,
                accessTokenResult.ErrorString);

            throw new DomainException(
                $"The presented assertions were matched, however an access token could not be generated. Please try again, if the issue contains please contact Octopus support. Assertions - Issuer: '{token.Issuer}', Subject: '{token.Subject}', Audience: '{command.Audience}'");
        }

        // The audit event is written only after a token has been generated, so rejected attempts
        // leave no event from this handler.
        await StoreTokenExchangeEvent(serviceAccount, matchingOidcIdentity, cancellationToken);

        // The int cast truncates the expiry to whole seconds: 3599.7 seconds becomes 3599.
        return new ExchangeOidcTokenForAccessTokenResponseV1(
            accessTokenResult.Value.Token,
            OpenIdConnectIssuedTokenTypes.AccessToken,
            OpenIdConnectTokenTypes.Bearer,
            (int)accessTokenResult.Value.ExpiryTime.TotalSeconds
        );
    }

    /// <summary>
    /// Records a Created event that references both the service account and the OIDC identity that
    /// matched.
    /// </summary>
    async Task StoreTokenExchangeEvent(IUser serviceAccount, ServiceAccountOidcIdentity matchingOidcIdentity, CancellationToken cancellationToken)
    {
        var eventBuilder = Event.Build(EventCategory.Created)
            .Append("OIDC token exchanged for access token on behalf of ")
            .AppendReference(serviceAccount.DisplayName, serviceAccount.Id)
            .Append(", matching to OIDC identity ")
            .AppendReference(matchingOidcIdentity.Name, matchingOidcIdentity.Id);

        await eventStore.StoreAsync(eventBuilder, cancellationToken);
    }

    /// <summary>
    /// DoesNotReturn lets nullable analysis treat serviceAccount, issuerUri and
    /// matchingOidcIdentity as set after the guarded blocks. The message echoes the token's issuer,
    /// subject and first audience, or an empty string when the token has none, and never says which
    /// check failed; only the system log records that.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    static void ThrowNoMatchingIdentitiesForAssertionException(ExchangeOidcTokenForAccessTokenCommandV1 command,
        JsonWebToken token)
    {
        throw new DomainException(
            $"Could not find matching identity for presented assertions. Assertions - Issuer: '{token.Issuer}', Subject: '{token.Subject}', Audience: '{token.Audiences.FirstOrDefault() ?? ""}'");
    }
}
