/*
 * Defines the command message that removes a project from the user's favourites, answered with a
 * DeleteFavouriteProjectForUserBffResponse. It carries the space and project ids, both marked
 * Required. The protected parameterless constructor leaves both unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts
{
    [MessageContract]
    public class DeleteFavouriteProjectForUserBffCommand : ICommand<DeleteFavouriteProjectForUserBffCommand,
        DeleteFavouriteProjectForUserBffResponse>
    {
        protected DeleteFavouriteProjectForUserBffCommand()
        {
        }

        public DeleteFavouriteProjectForUserBffCommand(SpaceId spaceId,
            ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }
    }
}
