using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.NuGet;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed
{
    /// <summary>
    /// Update request for a NuGet feed. Its defaults come from the NuGet feed model, so a change
    /// there also changes what an omitted JSON field becomes.
    /// </summary>
    [MessageContract]
    public class ModifyNugetFeedCommand : ModifyFeedCommand, ICommand<ModifyNugetFeedCommand, ModifyFeedResponse>
    {       
        /// <summary>
        /// This is the number of times Octopus will attempt to download a package from this feed if it encounters a transient failure.
        /// If the feed is flaky, it's often preferable to increase this setting than increasing <see cref="DownloadRetryBackoffSeconds"/>.
        /// </summary>
        [Required]
        [Range(1, int.MaxValue)]
        public int DownloadAttempts { get; set; } = NuGetFeed.DefaultDownloadAttempts;

        /// <summary>
        /// Requests made subsequent to a failed request will backoff by this amount to give the remote server a moment to recover from possible transient failures.
        /// If the feed has a rate limit, it's often preferable to increase this setting than increasing <see cref="DownloadAttempts"/>.
        /// The first attempt is always immediate, and the next attempt will wait this amount.
        /// </summary>
        [Required]
        [Range(0, int.MaxValue)]
        public int DownloadRetryBackoffSeconds { get; set; } = NuGetFeed.DefaultDownloadRetryBackoffSeconds;

        /// <summary>
        /// Required, but the property is a plain bool, so it can never be null. A missing JSON
        /// value keeps the model default.
        /// </summary>
        [Required]
        public bool EnhancedMode { get; set; } = NuGetFeed.DefaultEnhancedMode;
   
        
        /// <summary>
        /// Used by the serializer. Unset fields keep the NuGet model defaults.
        /// </summary>
        protected ModifyNugetFeedCommand() //Needed for serialization
        {
        }
        
        /// <summary>
        /// The enhanced-mode flag is a constructor argument, so every caller chooses it explicitly.
        /// </summary>
        public ModifyNugetFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            CalvaDor.MessageContracts.Features.Feeds.FeedId id,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            int downloadAttempts,
            int downloadRetryBackoffSeconds,
            bool enhancedMode,
            string feedUri)
            : base(spaceId, id, name, feedType)
        {
            DownloadAttempts = downloadAttempts;
            DownloadRetryBackoffSeconds = downloadRetryBackoffSeconds;
            EnhancedMode = enhancedMode;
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
