/*
 * Paged task list request combining the shared filters with optional Skip and Take, each checked
 * by pagination validators, plus an optional ActiveTab string.
 */
using Octopus.Core.Features.ServerTasks.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ServerTasks.Bff.MessageContracts
{
    [MessageContract]
    public class ListServerTasksBffRequest : BffServerTasksFilters, IRequest<ListServerTasksBffRequest, ListServerTasksBffResponse>, IOptionalPaginationRequest
    {
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }

        [Optional]
        public string? ActiveTab { get; set; }
    }
}
