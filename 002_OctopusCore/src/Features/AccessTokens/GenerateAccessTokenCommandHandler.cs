/*
 * Issues a new access token for the calling principal. Handle loads the principal's user record
 * and refuses missing or inactive users. It then asks the token generator for a token bounded by
 * the principal's source expiry, and logs only a masked form of the token. A generation failure is
 * logged with its error string and surfaces as a DomainException.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Authentication;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.AccessTokens;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.AccessTokens;

public class GenerateAccessTokenCommandHandler : IHandleCommand<GenerateAccessTokenCommand, GenerateAccessTokenResponse>
{
    readonly IAccessTokenGenerator accessTokenGenerator;
    readonly IOctopusPrincipalInternal octopusPrincipal;
    readonly IReadOnlyDocumentStore<User, UserId> usersDocumentStore;
    readonly Serilog.ILogger systemLog;

    public GenerateAccessTokenCommandHandler(
        IAccessTokenGenerator accessTokenGenerator,
        IOctopusPrincipalInternal octopusPrincipal,
        IReadOnlyDocumentStore<User, UserId> usersDocumentStore,
        Serilog.ILogger systemLog)
    {
        this.accessTokenGenerator = accessTokenGenerator;
        this.octopusPrincipal = octopusPrincipal;
        this.usersDocumentStore = usersDocumentStore;
        this.systemLog = systemLog;
    }

    public async Task<GenerateAccessTokenResponse> Handle(GenerateAccessTokenCommand command, CancellationToken cancellationToken)
    {
        // The principal id is converted to a UserId to look up the stored user; a missing record
        // comes back as null.
        var user = await usersDocumentStore.GetAsync(octopusPrincipal.Id.ToUserId(), cancellationToken);

        if (user == null || !user.IsActive)
        {
            // The username may be unknown here, so "<null>" is logged in its place.
            systemLog.Error("Current user is not active. User: '{Username}'", user?.Username ?? "<null>");
            throw new DomainException("Current user is not active.");
        }

        // Passes the principal's SourceExpires so that the generator can tie the new token to the
        // current session's expiry.
        var result = await accessTokenGenerator.GenerateAccessToken(user, octopusPrincipal.SourceExpires, cancellationToken);

        if (result.IsSuccess)
        {
            var token = result.Value.Token;

            // Only the first and last three characters reach the log, so "abcdef123456" is logged
            // as "abc...456". A token shorter than three characters would make the range throw
            // ArgumentOutOfRangeException.
            var tokenSubset = token[..3] + "..." + token[^3..];
            systemLog.Debug("Created new access token '{TokenSubset}' for user '{Username}'", tokenSubset, user.Username);

            return new GenerateAccessTokenResponse(token);
        }

        // The detailed error goes only to the system log. The caller receives a generic message
        // that asks them to retry.
        systemLog.Error("An access token for the current user could not be generated. This is unexpected. Username: {Username}, access token generation error: {Error}", user.Username, result.ErrorString);
        throw new DomainException("An access token for the current user could not be generated. Please try again.");
    }
}
