/*
 * Empty response returned by the V2 delete handler after the channel document is removed.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Channels.MessageContracts
{
    [MessageContract]
    public class DeleteChannelResponseV2
    {
        public DeleteChannelResponseV2()
        {
        }
    }
}
