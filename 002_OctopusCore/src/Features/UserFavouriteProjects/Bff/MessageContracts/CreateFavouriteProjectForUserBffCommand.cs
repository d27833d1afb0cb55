/*
 * Defines the command message that adds a project to the user's favourites, answered with a
 * CreateFavouriteProjectForUserBffResponse. It carries the space and project ids, both marked
 * Required. The protected parameterless constructor leaves both unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts
{
    [MessageContract]
    public class CreateFavouriteProjectForUserBffCommand : ICommand<CreateFavouriteProjectForUserBffCommand,
        CreateFavouriteProjectForUserBffResponse>
    {
        protected CreateFavouriteProjectForUserBffCommand()
        {
        }

        public CreateFavouriteProjectForUserBffCommand(SpaceId spaceId,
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
