/*
 * Describes a request to create the built-in feed, answered with a CreateFeedResponse. It adds a
 * required repo-sync flag and optional package-retention settings to the base feed command.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    [MessageContract]
    public class CreateBuiltInFeedCommand : CreateFeedCommand, ICommand<CreateBuiltInFeedCommand, CreateFeedResponse>
    {
        [JsonConstructor] //Needed for serialization
        protected CreateBuiltInFeedCommand()
        {
        }
        
        public CreateBuiltInFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            string name,
            Octopus.Core.Packages.FeedType feedType,
            bool isBuiltInRepoSyncEnabled)
            : base(spaceId, name, feedType)
        {
            IsBuiltInRepoSyncEnabled = isBuiltInRepoSyncEnabled;
        }
        
        /// <summary>
        /// Null means unset. Any given value must lie between 1 and int.MaxValue, so 0 or a
        /// negative day count is out of range.
        /// </summary>
        [Optional]
        [Range(1, int.MaxValue)]
        public int? DeleteUnreleasedPackagesAfterDays { get; set; }
        
        [Optional]
        public bool? DeletePackagesAssociatedWithReleases { get; set; }
        
        [Required]
        public bool IsBuiltInRepoSyncEnabled { get; set; }
    }
}
