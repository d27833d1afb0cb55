using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.GcsStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    /// <summary>
    /// Create request for a Google Cloud Storage bucket feed. It has retry settings but no address.
    /// </summary>
    [MessageContract]
    public class CreateGcsStorageFeedCommand : CreateFeedCommand, ICommand<CreateGcsStorageFeedCommand, CreateFeedResponse>
    {   
        /// <summary>
        /// This is the number of times Octopus will attempt to download a package from this feed if it encounters a transient failure.
        /// If the feed is flaky, it's often preferable to increase this setting than increasing <see cref="DownloadRetryBackoffSeconds"/>.
        /// </summary>
        [Required]
        [Range(1, int.MaxValue)]
        public int DownloadAttempts { get; set; } = 5;

        /// <summary>
        /// Requests made subsequent to a failed request will backoff by this amount to give the remote server a moment to recover from possible transient failures.
        /// If the feed has a rate limit, it's often preferable to increase this setting than increasing <see cref="DownloadAttempts"/>.
        /// The first attempt is always immediate, and the next attempt will wait this amount.
        /// </summary>
        [Required]
        [Range(0, int.MaxValue)]
        public int DownloadRetryBackoffSeconds { get; set; } = 10;
        
        /// <summary>
        /// Used by the serializer. A missing retry value keeps its default: 5 attempts or 10
        /// seconds of backoff.
        /// </summary>
        [JsonConstructor] //Needed for serialization
        protected CreateGcsStorageFeedCommand()
        {
        }
        
        /// <summary>
        /// Only the key flag is a constructor argument. Retry settings keep their defaults unless
        /// they are set afterwards.
        /// </summary>
        public CreateGcsStorageFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, 
            string name,
            Octopus.Core.Packages.FeedType feedType,
            bool useServiceAccountKey
        ) : base(spaceId, name, feedType)
        {
            UseServiceAccountKey = useServiceAccountKey;
        }
        
        /// <summary>
        /// A plain bool, so it is always sent. The JSON key and OIDC details both remain optional
        /// regardless of it.
        /// </summary>
        [Required]
        public bool UseServiceAccountKey { get; set; }
        
        [Optional]
        public SensitiveValue? ServiceAccountJsonKey { get; set; }
        
        [Optional]
        public string? Project { get; set; }
        
        /// <summary>
        /// Null when a service account key is used instead.
        /// </summary>
        [Optional]
        public GcsOidcFeedAuthentication? OidcAuthentication { get; set; }
    }
}
