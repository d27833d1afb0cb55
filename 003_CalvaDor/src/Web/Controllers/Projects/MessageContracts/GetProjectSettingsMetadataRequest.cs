/*
 * Defines the mediator request for a project's settings metadata. It names the space and project
 * it targets and declares GetProjectSettingsMetadataResponse as its reply type. It implements
 * ISpaceScoped alongside the request contract interfaces.
 */
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.Web.Controllers.Projects.MessageContracts
{
    [MessageContract]    
    public class GetProjectSettingsMetadataRequest : IRequest<GetProjectSettingsMetadataRequest, GetProjectSettingsMetadataResponse>,
                                                     IRequestMessageContract,
                                                     ISpaceScoped
    {
        protected GetProjectSettingsMetadataRequest() {}

        public GetProjectSettingsMetadataRequest(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        /// <summary>
        /// Required makes DataAnnotations validation report a missing SpaceId or ProjectId.
        /// </summary>
        [Required] public SpaceId SpaceId { get; set; }
        [Required] public ProjectId ProjectId { get; set; }
    }
}
