/*
 * Event for a registered ArgoCD gateway, identified only by space id and gateway id. Both are
 * required and read-only, they are set in the constructor, and the event carries no further
 * gateway details.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class ArgoCDGatewayRegisteredEventV1 : IEvent
    {
        public ArgoCDGatewayRegisteredEventV1(SpaceId spaceId, ArgoCDGatewayId gatewayId)
        {
            this.SpaceId = spaceId;
            GatewayId = gatewayId;
        }

        [Required]
        public SpaceId SpaceId { get; }
        [Required]
        public ArgoCDGatewayId GatewayId { get; }
    }
}
