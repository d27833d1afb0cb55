/*
 * Request contract that targets one server task by typed identifier, optionally within a space. It
 * implements the optional-pagination interface through nullable Skip and Take, whose checks and
 * descriptions come from the pagination attributes.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class GetServerTaskQueuedBehindRequest : IRequest<GetServerTaskQueuedBehindRequest, GetServerTaskQueuedBehindResponse>, IOptionalPaginationRequest
    {
        protected GetServerTaskQueuedBehindRequest()
        {
        }

        public GetServerTaskQueuedBehindRequest(ServerTaskId id)
        {
            Id = id;
        }

        [Required]
        public ServerTaskId Id { get; set; }

        [Optional]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// Null means the caller supplied no paging value for that field.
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
