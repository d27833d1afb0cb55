/*
 * Requests a single project trigger by its Id within a space and is answered with
 * GetProjectTriggerByIdResponse. The public constructor sets both required properties, and the
 * protected one leaves them unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class GetProjectTriggerByIdRequest : IRequest<GetProjectTriggerByIdRequest, GetProjectTriggerByIdResponse>, ISpaceScoped
    {
        protected GetProjectTriggerByIdRequest()
        {
        }

        public GetProjectTriggerByIdRequest(ProjectTriggerId id, SpaceId spaceId)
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
