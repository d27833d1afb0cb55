/*
 * Event contract carrying the id of a channel whose name has changed; DeploymentHistoryIsUpdated
 * consumes it to rewrite stored channel names.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Features.Channels.MessageContracts
{
    [MessageContract]
    public class ChannelNameChangedEvent : IEvent
    {
        protected ChannelNameChangedEvent()
        {
        }
        
        public ChannelNameChangedEvent(ChannelId channelId)
        {
            ChannelId = channelId;
        }
        
        /// <summary>
        /// The property has no setter, so in code only the public constructor assigns it.
        /// </summary>
        [Required]
        public ChannelId ChannelId { get; }
    }
}
