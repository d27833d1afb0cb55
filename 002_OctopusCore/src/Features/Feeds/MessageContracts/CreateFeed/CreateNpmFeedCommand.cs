using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    /// <summary>
    /// Create request for an npm feed, shaped like the Maven create request.
    /// </summary>
    [MessageContract]
    public class CreateNpmFeedCommand : CreateFeedCommand, ICommand<CreateNpmFeedCommand, CreateFeedResponse>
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
        /// Used by the serializer. Missing values keep their defaults: 5 attempts and 10 seconds.
        /// </summary>
        [JsonConstructor] //Needed for serialization
        protected CreateNpmFeedCommand()
        {
        }
        
        /// <summary>
        /// Arguments overwrite the defaults. Validation later requires at least 1 attempt and a
        /// backoff of at least 0.
        /// </summary>
        public CreateNpmFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            int downloadAttempts,
            int downloadRetryBackoffSeconds,
            string feedUri)
            : base(spaceId, name, feedType)
        {
            DownloadAttempts = downloadAttempts;
            DownloadRetryBackoffSeconds = downloadRetryBackoffSeconds;
            FeedUri = feedUri;
        }

        /// <summary>
        /// Required and checked as a feed address.
        /// </summary>
        [Required]
        [FeedUri]
        public string FeedUri { get; set; }

        [Optional]
        public string? Username { get; set; }

        [Optional]
        public SensitiveValue? Password { get; set; }
    }
}
