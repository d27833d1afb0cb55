/*
 * Announces a change to an existing proxy by its space and id, both fixed once constructed because
 * the properties have no setters.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Proxies;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Resources.Proxies.Events
{
    [MessageContract]
    public class ProxyModifiedEvent : IEvent
    {
        /// <summary>
        /// Stores the ids as given, with no check made here.
        /// </summary>
        public ProxyModifiedEvent(SpaceId spaceId, ProxyId proxyId)
        {
            SpaceId = spaceId;
            ProxyId = proxyId;
        }

        [Required]
        public SpaceId SpaceId { get; }

        [Required]
        public ProxyId ProxyId { get; }
    }
}
