/*
 * Request for the variable sets of one space, optionally narrowed by an Ids list, answered by a
 * GetAllVariablesResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class GetAllVariablesRequest : IRequest<GetAllVariablesRequest, GetAllVariablesResponse>, ISpaceScoped
    {
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        /// <summary>
        /// Defaults to an empty array, so it is never null unless a caller assigns null.
        /// </summary>
        [Optional]
        public string[] Ids { get; set; } = Array.Empty<string>();
    }
}
