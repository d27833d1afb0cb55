using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed
{
    /// <summary>
    /// Update request for a Maven feed. Retry limits here have no upper bound, unlike the Docker
    /// create request, which caps them.
    /// </summary>
    [MessageContract]
    public class ModifyMavenFeedCommand : ModifyFeedCommand, ICommand<ModifyMavenFeedCommand, ModifyFeedResponse>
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
        /// Used only by the serializer. A value missing from the JSON keeps its initializer: 5
        /// attempts and 10 seconds of backoff.
        /// </summary>
        protected ModifyMavenFeedCommand() //Needed for serialization
        {
        }
        
        /// <summary>
        /// Whatever the caller passes replaces the defaults. Range checks run later, so 0 attempts
        /// is stored here and only rejected by validation.
        /// </summary>
        public ModifyMavenFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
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
        /// Required and checked as a feed address.
        /// </summary>
        [Required]
        [FeedUri]
        public string FeedUri { get; set; }

        /// <summary>
        /// Username and Password are optional, so anonymous feeds need neither.
        /// </summary>
        [Optional]
        public string? Username { get; set; }

        [Optional]
        public SensitiveValue? Password { get; set; }
    }
}
