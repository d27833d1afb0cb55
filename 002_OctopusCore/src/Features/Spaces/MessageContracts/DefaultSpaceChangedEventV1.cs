/*
 * Event contract that carries only a required SpaceId, which init allows to be set only during
 * construction or object initialisation. The Obsolete attribute flags any new use of the type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.MessageContracts
{
    [Obsolete("This event is no longer used; we must retain the type so that we can deserialize old events.")]
    [MessageContract]
    public class DefaultSpaceChangedEventV1 : IEvent
    {
        protected DefaultSpaceChangedEventV1()
        {
        }
        
        public DefaultSpaceChangedEventV1(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; init; }
    }
}
