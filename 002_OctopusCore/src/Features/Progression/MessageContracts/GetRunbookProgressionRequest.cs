/*
 * Requests runbook progression for a single runbook in a space. It has no constructor, so both
 * required ids are assigned through their setters.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Progression.MessageContracts
{
    [MessageContract]
    public class GetRunbookProgressionRequest : IRequest<GetRunbookProgressionRequest, GetRunbookProgressionResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public RunbookId RunbookId { get; set; }
    }
}
