/*
 * Request for all channels in a space, with an optional id list. GetAllChannelsRequestHandler
 * filters by Ids when they are given and sorts the result by name.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Channels.MessageContracts
{
    [MessageContract]
    public class GetAllChannelsRequest : IRequest<GetAllChannelsRequest, GetAllChannelsResponse>
    { 
        protected GetAllChannelsRequest()
        {
        }

        public GetAllChannelsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The public constructor does not set Ids, so it stays null unless assigned, and null is
        /// then passed to the id filter.
        /// </summary>
        [Optional]
        public ChannelId[] Ids { get; set; }
    }
}
