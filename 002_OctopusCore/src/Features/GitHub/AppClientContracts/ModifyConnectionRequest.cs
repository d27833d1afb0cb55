/*
 * Carries repository ids and an access token for modifying a connection; the connection itself is
 * not identified in this object.
 */
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class ModifyConnectionRequest
    {
        public ModifyConnectionRequest(string[] repositoryIds, string accessToken)
        {
            RepositoryIds = repositoryIds;
            AccessToken = accessToken;
        }
        
        public string[] RepositoryIds { get; }
        
        public string AccessToken { get; }
    }
}
