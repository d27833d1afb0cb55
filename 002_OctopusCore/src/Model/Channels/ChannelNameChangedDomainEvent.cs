/*
 * A domain event raised with a channel's id when its name changes. It maps to the API-side
 * ChannelNameChangedEvent carrying the same id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Channels.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Channels;

namespace Octopus.Core.Model.Channels
{
    public class ChannelNameChangedDomainEvent : IDomainEvent, IMapToApiEvent
    {
        public ChannelNameChangedDomainEvent(ChannelId channelId)
        {
            ChannelId = channelId;
        }

        /// <summary>
        /// Validation needs the id, and the API event is built from it.
        /// </summary>
        [Required]
        public ChannelId ChannelId { get; }

        public IEvent ToApiEvent()
        {
            return new ChannelNameChangedEvent(ChannelId);
        }
    }
}
