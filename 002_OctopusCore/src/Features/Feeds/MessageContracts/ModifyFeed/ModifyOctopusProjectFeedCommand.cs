/*
 * Describes a request to modify an Octopus project feed, answered with a ModifyFeedResponse. It
 * adds no fields, so it sends only what the base command holds, set here from space, feed ID, name
 * and feed type.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Feeds.MessageContracts.ModifyFeed
{
    [MessageContract]
    public class ModifyOctopusProjectFeedCommand: ModifyFeedCommand, ICommand<ModifyOctopusProjectFeedCommand, ModifyFeedResponse>
    { 
        protected ModifyOctopusProjectFeedCommand() //Needed for serialization
        {
        }
        
        public ModifyOctopusProjectFeedCommand(CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId,
            CalvaDor.MessageContracts.Features.Feeds.FeedId id,
            string name,
            Octopus.Core.Packages.FeedType feedType)
            : base(spaceId, id, name, feedType)
        {
        }
    }
}
