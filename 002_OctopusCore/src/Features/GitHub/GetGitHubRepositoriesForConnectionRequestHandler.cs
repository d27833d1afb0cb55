/*
 * Lists every repository that a stored GitHub App connection's installation can access, mapped to
 * the shared repository response. Handle delegates to GetRepositoriesForConnection, which loads
 * the stored connection, gets a client for it and asks GitHub for all repositories of the current
 * installation.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub
{
    public class GetGitHubRepositoriesForConnectionRequestHandler : IHandleRequest<GetGitHubRepositoriesForConnectionRequest, GetGitHubRepositoriesForConnectionResponse>
    {
        readonly IGitHubAppService gitHubAppService;
        readonly IReadOnlyDocumentStore<GitHubAppConnection, Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId> connectionStore;

        public GetGitHubRepositoriesForConnectionRequestHandler(
            IGitHubAppService gitHubAppService,
            IReadOnlyDocumentStore<GitHubAppConnection, Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId> connectionStore)
        {
            this.gitHubAppService = gitHubAppService;
            this.connectionStore = connectionStore;
        }

        public async Task<GetGitHubRepositoriesForConnectionResponse> Handle(GetGitHubRepositoriesForConnectionRequest request, CancellationToken cancellationToken)
        {
            var repositories = await GetRepositoriesForConnection(request.ConnectionId, cancellationToken);

            return new GetGitHubRepositoriesForConnectionResponse(
                repositories.Select(GitHubResponseMapper.ToGitHubRepositoryResponse)
                            .ToArray());
        }

        /// <summary>
        /// Returns an empty list when the client cannot be created for lack of valid repositories;
        /// every other GitHubAppException code is rethrown to the caller.
        /// </summary>
        async Task<IReadOnlyList<Repository>> GetRepositoriesForConnection(Octopus.Core.Features.GitHub.MessageContracts.GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
        {
            var connection = await connectionStore.GetAsync(connectionId, cancellationToken);

            IGitHubClient connectionClient;

            try
            {
                // The client is requested by the stored connection's id, so the connection must be
                // loaded before any call to GitHub.
                connectionClient = await gitHubAppService.GetConnectionClient(connection.Id, cancellationToken);
            }
            catch (GitHubAppException ex)
            {
                // This can happen if the installation has no repositories, because the scope does not allow it.
                // In this case, treat it as the user has a connection, but there are no repositories.
                if (ex.ErrorCode == GitHubAppErrorCodes.NoValidRepositories) return new List<Repository>();
                throw;
            }

            // The full list is returned unfiltered, with no check against the repository ids
            // configured on the connection.
            var repositoriesResponse = await connectionClient.GitHubApps.Installation.GetAllRepositoriesForCurrent();

            return repositoriesResponse.Repositories;
        }
    }
}
