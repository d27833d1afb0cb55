/*
 * Request for a gateway's pod log lines, addressed by space id and gateway id. Its response type
 * is a bare array of GatewayLogLineResource rather than a wrapper object.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class GetArgoCDGatewayPodLogsRequest : IRequest<GetArgoCDGatewayPodLogsRequest, GatewayLogLineResource[]>, ISpaceScoped
    {
        /// <summary>
        /// Parameterless constructor that leaves SpaceId and Id unset; it is reachable only from
        /// derived types or reflection.
        /// </summary>
        protected GetArgoCDGatewayPodLogsRequest()
        {
        }

        public GetArgoCDGatewayPodLogsRequest(SpaceId spaceId, ArgoCDGatewayId id)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ArgoCDGatewayId Id { get; set; }

        /// <summary>
        /// Neither constructor takes this flag, so it stays false unless it is set through the
        /// property.
        /// </summary>
        [Optional]
        public bool ShowPreviousContainer { get; set; }
    }
}
