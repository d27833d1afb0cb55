/*
 * Carries what is needed to add a connection: an installation id, the repository ids to include
 * and an access token, all fixed at construction.
 */
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class AddConnectionRequest
    {
        public AddConnectionRequest(string installationId, string[] repositoryIds, string accessToken)
        {
            InstallationId = installationId;
            RepositoryIds = repositoryIds;
            AccessToken = accessToken;
        }
        
        public string InstallationId { get; }
        
        public string[] RepositoryIds { get; }
        
        public string AccessToken { get; }
    }
}
