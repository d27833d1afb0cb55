/*
 * Lists the repositories a stored space GitHub App connection can reach. After the availability
 * gate, it loads the connection and asks the token service for a client scoped to that connection.
 * It then reads all repositories for the current installation from GitHub and maps each one to a
 * response entry.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octokit;
using Octopus.Core.Features.GitHub.MessageContracts;
using Octopus.Core.Features.GitHub.Settings;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.GitHub.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.GitHub.Spaces;

public class GetGitHubRepositoriesForConnectionRequestHandler(
    IGitHubAppConnectionTokenService<SpaceGitHubAppConnection> gitHubAppConnectionTokenService,
    IReadOnlyDocumentStore<SpaceGitHubAppConnection, GitHubAppConnectionId> connectionStore,
    IGitHubAppSettings gitHubAppSettings)
    : IHandleRequest<GetGitHubRepositoriesForConnectionRequest, GetGitHubRepositoriesForConnectionResponse>
{
    public async Task<GetGitHubRepositoriesForConnectionResponse> Handle(GetGitHubRepositoriesForConnectionRequest request, CancellationToken cancellationToken)
    {
        if (!await gitHubAppSettings.CanUseGitHubApp(cancellationToken))
            throw new EntityNotFoundException();
        var getConnectionRepositoriesResponse = await GetRepositoriesForConnection(request.ConnectionId, cancellationToken);
        
        return new GetGitHubRepositoriesForConnectionResponse(
            getConnectionRepositoriesResponse.Select(GitHubResponseMapper.ToGitHubRepositoryResponse).ToArray());
    }

    private async Task<IReadOnlyList<Repository>> GetRepositoriesForConnection(GitHubAppConnectionId connectionId, CancellationToken cancellationToken)
    {
        var connection = await connectionStore.GetAsync(connectionId, cancellationToken);
        
        IGitHubClient client;
        try
        {
            // The client is requested with the stored connection's own id, so the token belongs to
            // that connection's installation.
            client = await gitHubAppConnectionTokenService.GetConnectionClient(connection.Id, cancellationToken);
        }
        catch  (GitHubAppException ex)
        {
            // A connection with no valid repositories yields an empty list, so the caller returns
            // an empty array instead of failing. Any other GitHubAppException is rethrown with its
            // stack intact.
            if (ex.ErrorCode == GitHubAppErrorCodes.NoValidRepositories)
            {
                return new List<Repository>(); 
            }
            throw;
        }

        // GetAllRepositoriesForCurrent lists repositories for the installation the client was
        // authenticated as, so the results depend on the token fetched above.
        var installationRepos = await client.GitHubApps.Installation.GetAllRepositoriesForCurrent();
        
        return installationRepos.Repositories;
    }
}
