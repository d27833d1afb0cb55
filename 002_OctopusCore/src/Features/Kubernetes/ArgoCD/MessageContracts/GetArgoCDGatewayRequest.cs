/*
 * Request and response pair for fetching one ArgoCD gateway by space id and gateway id, where the
 * response wraps a single ArgoCDGatewayResource. The request's ids are settable so that an
 * instance from the parameterless constructor can be populated property by property.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class GetArgoCDGatewayRequest: IRequest<GetArgoCDGatewayRequest, GetArgoCDGatewayResponse>, ISpaceScoped
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected GetArgoCDGatewayRequest()
        {
        }

        public GetArgoCDGatewayRequest(SpaceId spaceId, ArgoCDGatewayId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        [Required]
        public ArgoCDGatewayId Id { get; set; }
    }

    [MessageContract]
    public class GetArgoCDGatewayResponse
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected GetArgoCDGatewayResponse()
        {
        }

        public GetArgoCDGatewayResponse(ArgoCDGatewayResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// Starts as null! and stays null after the parameterless constructor until it is assigned.
        /// The public constructor sets it from its argument.
        /// </summary>
        [Required]
        public ArgoCDGatewayResource Resource { get; set; } = null!;
    }
}
