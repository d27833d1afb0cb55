/*
 * Request contract for the first page of the projects dashboard in a space, with an optional
 * partial project or group name filter and Skip/Take paging.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Dashboard.Bff.MessageContracts
{
    [MessageContract]
    public class GetInitialProjectsDashboardBffRequest
        : IRequest<GetInitialProjectsDashboardBffRequest, GetInitialProjectsDashboardBffResponse>,
            IPaginationRequest
    {
        /// <summary>
        /// Protected so callers go through the constructor that sets space and paging.
        /// </summary>
        protected GetInitialProjectsDashboardBffRequest()
        {
        }

        public GetInitialProjectsDashboardBffRequest(SpaceId spaceId, int skip, int take)
        {
            SpaceId = spaceId;
            Skip = skip;
            Take = take;
        }

        [Optional]
        public string? ProjectOrGroupPartialName { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// Skip and Take implement IPaginationRequest and are checked by the pagination validator
        /// attributes.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Required]
        public int Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Required]
        public int Take { get; set; }
    }
}
