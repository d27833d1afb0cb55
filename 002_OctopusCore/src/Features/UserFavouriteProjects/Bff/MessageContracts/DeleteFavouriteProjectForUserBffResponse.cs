/*
 * Defines the reply to the delete-favourite command; it carries no data.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts
{
    [MessageContract]
    public class DeleteFavouriteProjectForUserBffResponse
    {
        public DeleteFavouriteProjectForUserBffResponse()
        {
            
        }
    }
}
