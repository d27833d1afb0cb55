/*
 * Defines the reply that lists favourite projects as a required ProjectSummary array. The handler
 * fills it with one summary per loaded project.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.UserFavouriteProjects.Bff.MessageContracts
{
    [MessageContract]
    public class GetFavouriteProjectsForUserBffResponse
    {
        protected GetFavouriteProjectsForUserBffResponse()
        {
        }

        public GetFavouriteProjectsForUserBffResponse(ProjectSummary[] projects)
        {
            Projects = projects;
        }

        [Required]
        public ProjectSummary[] Projects { get; set; }
    }
}
