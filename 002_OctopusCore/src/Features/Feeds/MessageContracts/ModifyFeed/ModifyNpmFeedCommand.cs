using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed
{
    /// <summary>
    /// Update request for an npm feed, shaped the same way as the Maven update: a retry count, a
    /// backoff and an address with optional credentials.
    /// </summary>
    [MessageContract]
    public class ModifyNpmFeedCommand : ModifyFeedCommand, ICommand<ModifyNpmFeedCommand, ModifyFeedResponse>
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
        /// Serializer entry point. A field missing from the JSON keeps its default: 5 attempts, 10
        /// seconds of backoff.
        /// </summary>
        protected ModifyNpmFeedCommand() //Needed for serialization
        {
        }
        
        /// <summary>
        /// Every argument overwrites its property as given. Range rules apply only when the command
        /// is validated, for example attempts of at least 1 and backoff of at least 0.
        /// </summary>
        public ModifyNpmFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            CalvaDor.MessageContracts.Features.Feeds.FeedId id,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            int downloadAttempts,
            int downloadRetryBackoffSeconds,
            string feedUri)
            : base(spaceId, id, name, feedType)
        {
            DownloadAttempts = downloadAttempts;
            DownloadRetryBackoffSeconds = downloadRetryBackoffSeconds;
            FeedUri = feedUri;
        }

        /// <summary>
        /// Required and checked by the feed address rule.
        /// </summary>
        [Required]
        [FeedUri]
        public string FeedUri { get; set; }

        /// <summary>
        /// Optional, so an unauthenticated registry can leave it null.
        /// </summary>
        [Optional]
        public string? Username { get; set; }

        [Optional]
        public SensitiveValue? Password { get; set; }
    }
}
