/*
 * Request contract for one page of a single project's tenanted dashboard. It inherits the
 * dashboard filter settings the handler reads, such as ShowAll and the selected tags and tenants.
 * It adds the space, the project and Skip/Take paging.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Dashboard.MessageContracts;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Dashboard.Bff.MessageContracts
{
    [MessageContract]
    public class GetTenantedProjectDashboardBffRequest
        : DashboardFilters,
            IRequest<GetTenantedProjectDashboardBffRequest, GetTenantedProjectDashboardBffResponse>,
            IPaginationRequest
    {
        protected GetTenantedProjectDashboardBffRequest()
        {
        }

        public GetTenantedProjectDashboardBffRequest(SpaceId spaceId, ProjectId projectId, int skip, int take)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            Skip = skip;
            Take = take;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// The handler reads ProjectId.Value when loading the project, so it must be set.
        /// </summary>
        [Required]
        public ProjectId ProjectId { get; set; } = null!;

        /// <summary>
        /// Skip and Take page the tenant rows after the untenanted row, if any, has been added.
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
