/*
 * Command message for creating a NuGet feed: space, name and feed type go to the base command, and
 * this class adds download retry settings, enhanced mode, the feed address and optional
 * credentials.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    [MessageContract]
    public class CreateNugetFeedCommand : CreateFeedCommand, ICommand<CreateNugetFeedCommand, CreateFeedResponse>
    {
        /// <summary>
        /// Parameterless constructor for JSON deserialization; because the property initializers
        /// also run here, a payload that omits the download or enhanced-mode fields gets the
        /// NuGetFeed defaults.
        /// </summary>
        [JsonConstructor]
        protected CreateNugetFeedCommand()
        {
        }
        
        /// <summary>
        /// Username and Password are not parameters, so callers set them after construction, for
        /// example with an object initializer.
        /// </summary>
        public CreateNugetFeedCommand(
            SpaceId spaceId, 
            string name, 
            FeedType feedType, 
            int downloadAttempts, 
            int downloadRetryBackoffSeconds, 
            bool enhancedMode, 
            string feedUri) : base(spaceId, name, feedType)
        {
            DownloadAttempts = downloadAttempts;
            DownloadRetryBackoffSeconds = downloadRetryBackoffSeconds;
            EnhancedMode = enhancedMode;
            FeedUri = feedUri;
        }
        
        /// <summary>
        /// The number of Total attempts to download a given package.
        /// i.e. the minimum that should be specified is 1
        /// </summary>
        [Required]
        [Range(1, int.MaxValue)]
        public int DownloadAttempts { get; set; } = NuGetFeed.DefaultDownloadAttempts;

        /// <summary>
        /// Zero is within the declared range; negative values are not.
        /// </summary>
        [Required]
        [Range(0, int.MaxValue)]
        public int DownloadRetryBackoffSeconds { get; set; } = NuGetFeed.DefaultDownloadRetryBackoffSeconds;

        [Required]
        public bool EnhancedMode { get; set; } = NuGetFeed.DefaultEnhancedMode;

        /// <summary>
        /// FeedUri has no initializer, so after JSON construction it stays null unless the payload
        /// supplies it.
        /// </summary>
        [Required]
        [FeedUri]
        public string FeedUri { get; set;  }

        [Optional]
        public string? Username { get; set; }

        [Optional]
        public SensitiveValue? Password { get; set; }
    }
}
