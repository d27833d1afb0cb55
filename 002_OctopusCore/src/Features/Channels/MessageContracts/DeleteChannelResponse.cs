/*
 * Empty response returned once the older delete command completes; it holds no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Channels.MessageContracts
{
    [MessageContract]
    public class DeleteChannelResponse
    {
        public DeleteChannelResponse()
        {
        }
    }
}
