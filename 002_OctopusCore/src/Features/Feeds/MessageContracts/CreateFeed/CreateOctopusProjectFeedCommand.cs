/*
 * Command message that creates a feed with no settings beyond those of CreateFeedCommand, so the
 * space, name and feed type passed to the base constructor make up the whole request.
 */
using Newtonsoft.Json;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Feeds;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Packages;

namespace Octopus.Core.Features.Feeds.MessageContracts.CreateFeed
{
    [MessageContract]
    public class CreateOctopusProjectFeedCommand : CreateFeedCommand, ICommand<CreateOctopusProjectFeedCommand, CreateFeedResponse>
    {          
        [JsonConstructor]
        protected CreateOctopusProjectFeedCommand()
        {
        }

        public CreateOctopusProjectFeedCommand(SpaceId spaceId, string name, FeedType feedType) : base(spaceId, name, feedType)
        {
        }
    }
}
