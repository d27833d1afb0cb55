/*
 * Requests the progression view of one project within a space, along with how many release history
 * entries to include.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Progression.MessageContracts
{
    [MessageContract]
    public class GetProjectProgressionRequest : IRequest<GetProjectProgressionRequest, GetProjectProgressionResponse>, ISpaceScoped
    {
        public const int DefaultReleaseHistoryCount = 3;
        public const int MaxReleaseHistoryCount = 100;

        /// <summary>
        /// Omitting the value gives the default of 3. The Range attribute only accepts values from
        /// 1 through MaxReleaseHistoryCount (100), so 0 or 101 fails validation.
        /// </summary>
        [Optional]
        [Range(1, MaxReleaseHistoryCount, ErrorMessage = "The 'releaseHistoryCount' parameter must be greater than 0 and less than or equal to 100.")]
        public int ReleaseHistoryCount { get; set; } = DefaultReleaseHistoryCount;
        
        protected GetProjectProgressionRequest()
        {
        }
        
        /// <summary>
        /// Sets only the two required ids; ReleaseHistoryCount keeps its default unless it is
        /// assigned afterward.
        /// </summary>
        public GetProjectProgressionRequest(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public ProjectId ProjectId { get; set; }
    }
}
