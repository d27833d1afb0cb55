/*
 * Request for a page of server tasks. It inherits every filter from ServerTasksFilters and adds
 * nullable Skip and Take, marked with pagination validator attributes and left null when not
 * given.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerTasks.MessageContracts
{
    [MessageContract]
    public class ListServerTasksRequest : ServerTasksFilters, IRequest<ListServerTasksRequest, ListServerTasksResponse>, IOptionalPaginationRequest
    {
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
