/*
 * Asks for the workers of one space, answered with a WorkerResource array. An id list and a
 * thumbprint are available as optional filters.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Workers.MessageContracts
{
    [MessageContract]
    public class GetAllWorkersRequest : IRequest<GetAllWorkersRequest, GetAllWorkersResponse>, ISpaceScoped
    {
        [Optional]
        public string[] Ids { get; set; } = [];

        protected GetAllWorkersRequest() { }

        public GetAllWorkersRequest(SpaceId spaceId) => SpaceId = spaceId;

        [Required]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public string? Thumbprint { get; set; }
    }
}
