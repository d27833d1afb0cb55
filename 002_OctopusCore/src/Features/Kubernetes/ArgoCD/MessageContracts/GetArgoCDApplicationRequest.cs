/*
 * Request and response pair for fetching a single ArgoCD application, addressed by space id,
 * gateway id and application id. IRequest's type parameters tie the request to
 * GetArgoCDApplicationResponse, which wraps one ArgoCDApplicationResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts
{
    [MessageContract]
    public class GetArgoCDApplicationRequest : IRequest<GetArgoCDApplicationRequest, GetArgoCDApplicationResponse>, ISpaceScoped
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected GetArgoCDApplicationRequest()
        {
        }

        /// <summary>
        /// Arguments arrive as space, gateway, application, but the body assigns them in a
        /// different order; the assignment order has no effect.
        /// </summary>
        public GetArgoCDApplicationRequest(SpaceId spaceId, ArgoCDGatewayId argoCDGatewayId, ArgoCDApplicationId applicationId)
        {
            ArgoCDGatewayId = argoCDGatewayId;
            SpaceId = spaceId;
            ApplicationId = applicationId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ArgoCDGatewayId ArgoCDGatewayId { get; set; }

        [Required]
        public ArgoCDApplicationId ApplicationId { get; set; }
    }

    [MessageContract]
    public class GetArgoCDApplicationResponse
    {
        /// <summary>
        /// Serializer
        /// </summary>
        protected GetArgoCDApplicationResponse()
        {
        }

        public GetArgoCDApplicationResponse(ArgoCDApplicationResource resource)
        {
            Resource = resource;
        }

        /// <summary>
        /// The null! initializer satisfies the nullable checker only. After the parameterless
        /// constructor the property really is null until something assigns it.
        /// </summary>
        [Required]
        public ArgoCDApplicationResource Resource { get; set; } = null!;
    }
}
