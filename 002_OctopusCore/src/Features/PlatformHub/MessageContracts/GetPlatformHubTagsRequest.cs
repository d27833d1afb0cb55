/*
 * Request contract for listing Platform Hub git tags, with the same optional name filter and
 * Skip/Take paging as the branch listing. The reply is a paginated collection of tag resources.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.PlatformHub.MessageContracts
{
    [MessageContract]
    public class GetPlatformHubTagsRequest : IRequest<GetPlatformHubTagsRequest, PaginatedCollection<GitTagResource>>, IOptionalPaginationRequest, ISystemScoped
    {
        [Optional]
        public string? SearchByName { get; set; }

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
