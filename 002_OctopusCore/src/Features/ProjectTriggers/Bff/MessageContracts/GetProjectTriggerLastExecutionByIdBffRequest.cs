/*
 * Request contract for the most recent execution of one project trigger in a space. Both
 * identifiers are required and set through the constructor, and IRequest pairs it with its
 * response type.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTriggers.Bff.MessageContracts
{
    [MessageContract]
    public class GetProjectTriggerLastExecutionByIdBffRequest : IRequest<GetProjectTriggerLastExecutionByIdBffRequest, GetProjectTriggerLastExecutionByIdBffResponse>
    {
        public GetProjectTriggerLastExecutionByIdBffRequest(ProjectTriggerId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public ProjectTriggerId Id { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
