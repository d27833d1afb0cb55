/*
 * Builds the GitHub App authorization URL that the caller sends the user to, after checking that
 * the app can be used and that the caller is not a guest. The redirect URI points back to the
 * server's GitHub App token route and carries the request's own redirect. When the PKCE toggle is
 * on, a fresh verifier is stored under the GitHub authorization server key, and its challenge and
 * method go into the URL. When the toggle is off, both are passed as null. The verifier is saved
 * before the URL is requested, so it is already in the repository by the time the user can follow
 * the link.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Routes;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Security.Pkce;
using Octopus.Core.Model.Users;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Security.Pkce;
using Octopus.Core.Security.Pkce.Interfaces;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.GitHub.Settings;

namespace Octopus.Core.Features.GitHub
{
    public class AuthorizeGitHubAppRequestHandler : IHandleRequest<AuthorizeGitHubAppRequest, AuthorizeGitHubAppResponse>
    {
        private readonly IGitHubWebAppClientProvider gitHubWebAppClientProvider;
        private readonly IOctopusPrincipalInternal octopusPrincipal;
        private readonly IServerUrlConfiguration serverUrlConfiguration;
        private readonly IGitHubAppSettings gitHubAppSettings;
        private readonly IPkceGenerator pkceGenerator;
        private readonly IPkceCodeVerifierRepository pkceCodeVerifierRepository;
        private readonly GitHubAppPkceFeatureToggle gitHubAppPkceFeatureToggle;

        public AuthorizeGitHubAppRequestHandler(IGitHubWebAppClientProvider gitHubWebAppClientProvider,
            IOctopusPrincipalInternal octopusPrincipal,
            IServerUrlConfiguration serverUrlConfiguration,
            IGitHubAppSettings gitHubAppSettings,
            IPkceGenerator pkceGenerator,
            IPkceCodeVerifierRepository pkceCodeVerifierRepository,
            GitHubAppPkceFeatureToggle gitHubAppPkceFeatureToggle)
        {
            this.gitHubWebAppClientProvider = gitHubWebAppClientProvider;
            this.octopusPrincipal = octopusPrincipal;
            this.serverUrlConfiguration = serverUrlConfiguration;
            this.gitHubAppSettings = gitHubAppSettings;
            this.pkceGenerator = pkceGenerator;
            this.pkceCodeVerifierRepository = pkceCodeVerifierRepository;
            this.gitHubAppPkceFeatureToggle = gitHubAppPkceFeatureToggle;
        }

        public async Task<AuthorizeGitHubAppResponse> Handle(AuthorizeGitHubAppRequest request, CancellationToken cancellationToken)
        {
            // A GitHub App that cannot be used surfaces as a not-found error, not a permission
            // error, and it is checked before the caller's identity.
            if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
                throw new EntityNotFoundException();

            // Guests are rejected before any PKCE state is written or any GitHub client is
            // created.
            if (octopusPrincipal.IsGuestUser())
            {
                throw new UserDoesNotHaveAccessException("Guest users cannot authorize to GitHub");
            }

            var redirectUri = GitHubServerRoutes.GitHubAppToken(serverUrlConfiguration, request.RedirectUri);

            // This stays null when the toggle is off, so the null-conditional reads in the URL
            // call below pass null for both the challenge and the method.
            PkcePair pkcePair = null;
            if (await gitHubAppPkceFeatureToggle.IsEnabled(cancellationToken))
            {
                pkcePair = pkceGenerator.CreatePkcePair();

                // Only the verifier is stored here. Only the challenge and method are passed on to
                // build the URL, so the verifier itself never goes into the link.
                await pkceCodeVerifierRepository.Update(PkceAuthorizationServer.GitHub, pkcePair.CodeVerifier, cancellationToken);
            }

            var client = await gitHubWebAppClientProvider.GetGitHubWebAppClient(cancellationToken);

            // The client returns an object whose Url property is all that the response keeps.
            var url = await client.GetAppAuthorizeUrl(redirectUri, pkcePair?.CodeChallenge, pkcePair?.CodeChallengeMethod, cancellationToken);

            return new AuthorizeGitHubAppResponse(url.Url);
        }
    }
}
