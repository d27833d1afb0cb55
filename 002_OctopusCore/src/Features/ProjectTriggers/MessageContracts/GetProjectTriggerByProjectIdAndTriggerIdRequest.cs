/*
 * Requests one project trigger identified by both its trigger Id and its project Id within a
 * space, answered with GetProjectTriggerByProjectIdAndTriggerIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class GetProjectTriggerByProjectIdAndTriggerIdRequest : IRequest<GetProjectTriggerByProjectIdAndTriggerIdRequest, GetProjectTriggerByProjectIdAndTriggerIdResponse>, ISpaceScoped
    {
        protected GetProjectTriggerByProjectIdAndTriggerIdRequest()
        {
        }

        /// <summary>
        /// The parameters come in the order id, spaceId, projectId, which differs from the order
        /// the properties are declared in, so positional callers must follow this constructor.
        /// </summary>
        public GetProjectTriggerByProjectIdAndTriggerIdRequest(ProjectTriggerId id, SpaceId spaceId, ProjectId projectId)
        {
            Id = id;
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        [Required]
        public ProjectTriggerId Id { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
