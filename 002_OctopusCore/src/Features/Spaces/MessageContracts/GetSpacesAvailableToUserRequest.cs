/*
 * Request and response for the spaces available to a given id at system scope. Id is a plain
 * required string rather than a SpaceId, and the response holds an array of SpaceResource items.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces.MessageContracts
{
    [MessageContract]
    public class GetSpacesAvailableToUserRequest : IRequest<GetSpacesAvailableToUserRequest, GetSpacesAvailableToUserResponse>, ISystemScoped
    {
        [Required]
        public string Id { get; set; }
    }

    [MessageContract]
    public class GetSpacesAvailableToUserResponse
    {
        public GetSpacesAvailableToUserResponse(SpaceResource[] userSpaces)
        {
            UserSpaces = userSpaces;
        }
        
        [Required]
        public SpaceResource[] UserSpaces { get; set; }
    }
}
