/*
 * Request message for listing lifecycles in one space, with optional filters and optional
 * skip/take paging. It declares GetLifecyclesResponse as its reply.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class GetLifecyclesRequest : IRequest<GetLifecyclesRequest, GetLifecyclesResponse>, ISpaceScoped, IOptionalPaginationRequest
    {
        /// <summary>
        /// Leaves every property unset. The public constructor sets only SpaceId, leaving the
        /// filters and paging null.
        /// </summary>
        protected GetLifecyclesRequest() { }

        public GetLifecyclesRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public string? PartialName { get; set; }

        [Optional]
        public string[]? Ids { get; set; }

        /// <summary>
        /// Skip and Take are nullable, so leaving either out makes it null rather than zero.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
