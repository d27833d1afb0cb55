/*
 * Request and response pair for asking which worker pool types a space supports: a space-scoped
 * request goes in, and one wrapped resource comes out.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class GetWorkerPoolSupportedTypesRequest : IRequest<GetWorkerPoolSupportedTypesRequest, GetWorkerPoolSupportedTypesResponse>, ISpaceScoped
    {
        protected GetWorkerPoolSupportedTypesRequest()
        {
        }

        public GetWorkerPoolSupportedTypesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        /// <summary>
        /// The null! initializer only quiets nullable-reference warnings; the property still holds
        /// null until a constructor or setter assigns it, and Required marks it as mandatory.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; } = null!;
    }

    [MessageContract]
    public class GetWorkerPoolSupportedTypesResponse
    {
        protected GetWorkerPoolSupportedTypesResponse()
        {
        }

        public GetWorkerPoolSupportedTypesResponse(WorkerPoolSupportedTypesResource resource)
        {
            Resource = resource;
        }

        [Required]
        public WorkerPoolSupportedTypesResource Resource { get; set; } = null!;
    }
}
