/*
 * Describes a request to create an Azure Container Registry feed, answered with a
 * CreateFeedResponse. Everything except the OIDC settings comes from CreateDockerFeedCommand, and
 * both constructors forward to it unchanged. AcrOidcFeedAuthentication carries the client and
 * tenant IDs, subject keys and optional audience that those OIDC settings hold.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.Feeds;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    [MessageContract]
    public class CreateAzureContainerRegistryFeedCommand : CreateDockerFeedCommand, ICommand<CreateAzureContainerRegistryFeedCommand, CreateFeedResponse>
    {       
        [JsonConstructor] //Needed for serialization
        protected CreateAzureContainerRegistryFeedCommand() : base() 
        {
        }
        
        public CreateAzureContainerRegistryFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            int downloadAttempts,
            int downloadRetryBackoffSeconds,
            string feedUri)
            : base(spaceId, name, feedType, downloadAttempts, downloadRetryBackoffSeconds, feedUri)
        {
        }
        
        [Optional]
        public AcrOidcFeedAuthentication? OidcAuthentication { get; set; }
    }
    
    /// <summary>
    /// Client and tenant IDs start as empty strings and subject keys as an empty list, so an
    /// instance built without them has no nulls there; only Audience stays null.
    /// </summary>
    public class AcrOidcFeedAuthentication : IOidcFeedAuthenticationDetails
    {
        public string ClientId { get; set; } = string.Empty;
        public string TenantId { get; set; } = string.Empty;
        public IEnumerable<string> SubjectKeys { get; set; } = new List<string>();
        public string? Audience { get; set; }
    }
}
