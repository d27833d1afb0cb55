/*
 * Describes a connection as returned to callers: its id, the repository ids it covers, and a
 * nested installation record. That record holds the account's id, login, avatar URL and type, plus
 * an all-repositories flag. Every value is passed through the constructors unchanged and exposed
 * read-only.
 */
using Octopus.Core.Features.GitHub.MessageContracts;

namespace Octopus.Core.Features.GitHub.AppClientContracts
{
    public class GetConnectionResponse
    {
        public GetConnectionResponse(
            string id,
            GetConnectionResponseInstallation installation,
            string[] repositoryIds)
        {
            Id = id;
            Installation = installation;
            RepositoryIds = repositoryIds;
        }
        
        public string Id { get; }
        
        public GetConnectionResponseInstallation Installation { get; }
        
        public string[] RepositoryIds { get; }
    }
    
    /// <summary>
    /// A separate type, so installation details travel apart from the connection's own id and
    /// repository list; its Id is distinct from the connection's Id.
    /// </summary>
    public class GetConnectionResponseInstallation
    {
        public GetConnectionResponseInstallation(
            string id,
            string accountId,
            string accountLogin,
            string accountAvatarUrl,
            string accountType,
            bool allRepositories)
        {
            Id = id;
            AccountId = accountId;
            AccountLogin = accountLogin;
            AccountAvatarUrl = accountAvatarUrl;
            AccountType = accountType;
            AllRepositories = allRepositories;
        }
        
        public string Id { get; }
        
        public string AccountId { get; }
        
        public string AccountLogin { get; } 
        
        public string AccountAvatarUrl  { get; }
        
        public string AccountType { get; }
        
        public bool AllRepositories { get; }
    }
}
