/*
 * Request for one variable set by its string id within a space, answered by
 * GetVariableSetResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Variables.MessageContracts
{
    [MessageContract]
    public class GetVariableSetRequest : IRequest<GetVariableSetRequest, GetVariableSetResponse>, ISpaceScoped
    {
        /// <summary>
        /// Leaves SpaceId and Id unset, so outside callers go through the public constructor that
        /// sets both.
        /// </summary>
        protected GetVariableSetRequest() {
        }
        
        public GetVariableSetRequest(SpaceId spaceId, string id)
        {
            SpaceId = spaceId;
            Id = id;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public string Id { get; set; }
    }
}
