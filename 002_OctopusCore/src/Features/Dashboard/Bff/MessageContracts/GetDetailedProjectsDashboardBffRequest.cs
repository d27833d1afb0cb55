/*
 * Request contract for one page of the detailed projects dashboard in a space, optionally narrowed
 * by a partial project or group name and by a single project group.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.ProjectGroups;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Dashboard.Bff.MessageContracts
{
    [MessageContract]
    public class GetDetailedProjectsDashboardBffRequest
        : IRequest<GetDetailedProjectsDashboardBffRequest, GetDetailedProjectsDashboardBffResponse>,
            IPaginationRequest
    {
        /// <summary>
        /// Protected, so outside code must build it through the constructor that sets space and
        /// paging.
        /// </summary>
        protected GetDetailedProjectsDashboardBffRequest() { }

        public GetDetailedProjectsDashboardBffRequest(SpaceId spaceId, int skip, int take)
        {
            SpaceId = spaceId;
            Skip = skip;
            Take = take;
        }

        [Optional]
        public string? ProjectOrGroupPartialName { get; set; }

        [Optional]
        public ProjectGroupId? IncludeProjectGroupId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// Skip and Take satisfy IPaginationRequest and are checked by the pagination validator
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
