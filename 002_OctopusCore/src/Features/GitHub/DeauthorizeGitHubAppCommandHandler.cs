/*
 * Handles the deauthorize command: when the GitHub app feature is usable, it clears the current
 * user's stored token and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class DeauthorizeGitHubAppCommandHandler : IHandleCommand<DeauthorizeGitHubAppCommand, DeauthorizeGitHubAppResponse>
    {
        private readonly IGitHubAppUserTokenService gitHubAppUserTokenService;
        private readonly IGitHubAppSettings gitHubAppSettings;

        public DeauthorizeGitHubAppCommandHandler(IGitHubAppUserTokenService gitHubAppUserTokenService, IGitHubAppSettings gitHubAppSettings)
        {
            this.gitHubAppUserTokenService = gitHubAppUserTokenService;
            this.gitHubAppSettings = gitHubAppSettings;
        }

        public async Task<DeauthorizeGitHubAppResponse> Handle(DeauthorizeGitHubAppCommand command, CancellationToken cancellationToken)
        {
            // A disabled feature reports not-found, as the other GitHub app services here do.
            if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken)) throw new EntityNotFoundException();
            // Only the user token is cleared; stored connections and cached account details stay
            // as they are.
            await gitHubAppUserTokenService.ClearUserToken(cancellationToken);
            return new DeauthorizeGitHubAppResponse();
        }
    }
}
