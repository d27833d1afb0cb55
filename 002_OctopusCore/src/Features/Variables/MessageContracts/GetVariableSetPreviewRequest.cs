/*
 * Request for a variable set preview of one project within a space, answered by
 * GetVariableSetPreviewResponse. The other string fields act as optional filters, and an optional
 * Git ref can be given.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class GetVariableSetPreviewRequest : IRequest<GetVariableSetPreviewRequest, GetVariableSetPreviewResponse>, ISpaceScoped
    {
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        /// <summary>
        /// Project is the only required string. The type has no constructor, so every property
        /// starts null and the caller must set each one it needs.
        /// </summary>
        [Required]
        public string Project { get; set; }
        
        [Optional]
        public string Channel { get; set; }
        
        [Optional]
        public string Tenant { get; set; }
        
        [Optional]
        public string Runbook { get; set; }
        
        [Optional]
        public string Action { get; set; }
        
        [Optional]
        public string Environment { get; set; }
        
        [Optional]
        public string Machine { get; set; }
        
        [Optional]
        public string Role { get; set; }

        [Optional]
        public GitUnknownRef GitRef { get; set; }
    }
}
