/*
 * Response holding the mapped channel resources as an array, in the order the resource creator
 * returned them.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.Channels.MessageContracts
{
    [MessageContract]
    public class GetAllChannelsResponse
    {
        protected GetAllChannelsResponse()
        {
        }

        public GetAllChannelsResponse(ChannelResource[] channels)
        {
            Channels = channels;
        }

        [Required]
        public ChannelResource[] Channels { get; set; }
    }
}
