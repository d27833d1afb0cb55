/*
 * Defines the request for the current user's favourite projects, answered with a
 * GetFavouriteProjectsForUserBffResponse. It carries one required SpaceId, which the protected
 * parameterless constructor leaves unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts
{
    [MessageContract]
    public class GetFavouriteProjectsForUserBffRequest : IRequest<GetFavouriteProjectsForUserBffRequest, GetFavouriteProjectsForUserBffResponse>
    {
        protected GetFavouriteProjectsForUserBffRequest()
        {
            
        }

        public GetFavouriteProjectsForUserBffRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
