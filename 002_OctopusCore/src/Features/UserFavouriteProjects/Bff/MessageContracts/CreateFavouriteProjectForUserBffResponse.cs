/*
 * Defines the reply to the create-favourite command: one required ProjectSummary for the project
 * that was added. The protected parameterless constructor leaves Project unset.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts
{
    [MessageContract]
    public class CreateFavouriteProjectForUserBffResponse
    {
        protected CreateFavouriteProjectForUserBffResponse()
        {
            
        }

        public CreateFavouriteProjectForUserBffResponse(ProjectSummary project)
        {
            Project = project;
        }

        [Required]
        public ProjectSummary Project { get; set; }
    }
}
