/*
 * A mediator command handler that refreshes the current user's GitHub app token. After the
 * CanUseGitHubApp check, it reads the user's current token and passes it to the token service for
 * a refresh. It returns an empty response object.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub;

public class RefreshGitHubAppUserCommandHandler : IHandleCommand<RefreshGitHubAppUserCommand, RefreshGitHubAppUserResponse>
{
    readonly IGitHubAppUserTokenService gitHubAppUserTokenService;
    readonly IGitHubAppSettings gitHubAppSettings;

    public RefreshGitHubAppUserCommandHandler(IGitHubAppUserTokenService gitHubAppUserTokenService, IGitHubAppSettings gitHubAppSettings)
    {
        this.gitHubAppUserTokenService = gitHubAppUserTokenService;
        this.gitHubAppSettings = gitHubAppSettings;
    }

    public async Task<RefreshGitHubAppUserResponse> Handle(RefreshGitHubAppUserCommand command, CancellationToken cancellationToken)
    {
        // When the app cannot be used, this reports not-found and the token service is never
        // called.
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        var token = await gitHubAppUserTokenService.GetCurrentUserToken(cancellationToken);

        // The named argument clearOnFailure is false here, so RefreshUserToken is told not to
        // clear the token when a refresh fails. A failure still propagates as an exception, and no
        // response is returned.
        await gitHubAppUserTokenService.RefreshUserToken(token, cancellationToken, clearOnFailure: false);

        return new RefreshGitHubAppUserResponse();
    }
}
