/*
 * Describes a request to create a Google Container Registry feed, answered with a
 * CreateFeedResponse. All Docker settings come from CreateDockerFeedCommand, and both constructors
 * pass straight to it, so only the optional OIDC block is added here. GoogleOidcFeedAuthentication
 * is also used by ModifyGoogleContainerRegistryFeedCommand.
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
    public class CreateGoogleContainerRegistryFeedCommand : CreateDockerFeedCommand, ICommand<CreateGoogleContainerRegistryFeedCommand, CreateFeedResponse>
    {
        [JsonConstructor] //Needed for serialization
        protected CreateGoogleContainerRegistryFeedCommand() : base()
        {
        }
        
        public CreateGoogleContainerRegistryFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            int downloadAttempts,
            int downloadRetryBackoffSeconds,
            string feedUri)
            : base(spaceId, name, feedType, downloadAttempts, downloadRetryBackoffSeconds, feedUri)
        {
        }
        
        [Optional]
        public GoogleOidcFeedAuthentication? OidcAuthentication { get; set; }
    }

    /// <summary>
    /// Unlike the ACR variant it has no client or tenant ID. SubjectKeys starts as an empty list
    /// and Audience as null.
    /// </summary>
    public class GoogleOidcFeedAuthentication : IOidcFeedAuthenticationDetails
    {
        public IEnumerable<string> SubjectKeys { get; set; } = new List<string>();
        public string? Audience { get; set; }
    }
}
