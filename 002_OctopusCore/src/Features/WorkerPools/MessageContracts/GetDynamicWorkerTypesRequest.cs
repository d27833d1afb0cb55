/*
 * Request and response pair for fetching the dynamic worker types available to a space; the
 * request carries only the space ID and the response wraps a single resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class GetDynamicWorkerTypesRequest : IRequest<GetDynamicWorkerTypesRequest, GetDynamicWorkerTypesResponse>, ISpaceScoped
    {
        /// <summary>
        /// Code outside this class and its subclasses can only build a request through the public
        /// constructor, which supplies the space ID.
        /// </summary>
        protected GetDynamicWorkerTypesRequest()
        {
        }

        public GetDynamicWorkerTypesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
    }

    [MessageContract]
    public class GetDynamicWorkerTypesResponse
    {
        protected GetDynamicWorkerTypesResponse()
        {
        }

        public GetDynamicWorkerTypesResponse(WorkerPoolDynamicWorkerTypesResource resource)
        {
            Resource = resource;
        }

        [Required]
        public WorkerPoolDynamicWorkerTypesResource Resource { get; set; }
    }
}
