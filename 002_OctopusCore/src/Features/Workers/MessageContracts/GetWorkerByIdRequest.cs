/*
 * Fetches a single worker by its WorkerId within a given space. The answer is a
 * GetWorkerByIdResponse wrapping that worker's resource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetWorkerByIdRequest : IRequest<GetWorkerByIdRequest, GetWorkerByIdResponse>, ISpaceScoped
    {
        protected GetWorkerByIdRequest()
        {
        }

        public GetWorkerByIdRequest(SpaceId spaceId, WorkerId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public WorkerId Id { get; set; }
    }
}
