/*
 * Message for fetching the dashboard of one required space, carrying the shared filters plus an
 * optional project. The protected constructor leaves SpaceId unset, so callers use the constructor
 * that takes a space.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Dashboard.MessageContracts
{
    [MessageContract]
    public class GetDashboardRequest : DashboardFilters, IRequest<GetDashboardRequest, GetDashboardResponse>, ISpaceScoped
    {
        protected GetDashboardRequest()
        {
        }

        public GetDashboardRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// The handler also passes this to the filterer as its own argument.
        /// </summary>
        [Optional]
        public ProjectId? ProjectId { get; set; }
    }
}
