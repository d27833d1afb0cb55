/*
 * Tells whether the current user holds a usable GitHub App authorization, and can also return
 * GitHub account details from the stored token. After the feature check, guests are answered
 * unauthorized at once. For other users, the first token document for the user is loaded and
 * judged only by its refresh token expiry against the clock.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Persistence;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Features.GitHub.Settings;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.GitHub;

public class GetGitHubUserAuthorizationStatusRequestHandler(
    IReadOnlyDocumentStore<GitHubAppToken, GitHubAppTokenId> tokenRepository,
    IOctopusPrincipalInternal octopusPrincipal,
    IClock clock,
    IGitHubAppSettings gitHubAppSettings) : IHandleRequest<GetGitHubUserAuthorizationStatusRequest, GetGitHubUserAuthorizationStatusResponse>
{
    public async Task<GetGitHubUserAuthorizationStatusResponse> Handle(GetGitHubUserAuthorizationStatusRequest request, CancellationToken cancellationToken)
    {
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        // Guests cannot use the trusted flow, and this flag is echoed in each unauthorized
        // response.
        var canUseTrustedFlow = !octopusPrincipal.IsGuestUser();

        if (canUseTrustedFlow == false)
        {
            return GetGitHubUserAuthorizationStatusResponse.Unauthorized(canUseTrustedFlow);
        }
        
        var tokenDocument = await tokenRepository.Query()
            .Where(x => x.UserId == octopusPrincipal.Id.ToUserId())
            .FirstOrDefaultAsync(cancellationToken);

        if (tokenDocument == null)
        {
            return GetGitHubUserAuthorizationStatusResponse.Unauthorized(canUseTrustedFlow);
        }

        // Only the refresh token's expiry is checked: with TokenExpiry in the past but
        // RefreshTokenExpiry tomorrow, the user still counts as authorized.
        if (tokenDocument.RefreshTokenExpiry < clock.GetUtcTime())
        {
            return GetGitHubUserAuthorizationStatusResponse.Unauthorized(canUseTrustedFlow);
        }

        // Without details, only the authorized flag is returned; the email goes out as null when
        // the token has no primary email.
        return request.IncludeUserDetails == false
            ? GetGitHubUserAuthorizationStatusResponse.Authorized(true)
            : GetGitHubUserAuthorizationStatusResponse.Authorized(
                tokenDocument.Login,
                tokenDocument.Name,
                tokenDocument.PrimaryEmail?.Value,
                tokenDocument.AvatarUrl,
                tokenDocument.TokenExpiry,
                tokenDocument.RefreshTokenExpiry);
    }
}
