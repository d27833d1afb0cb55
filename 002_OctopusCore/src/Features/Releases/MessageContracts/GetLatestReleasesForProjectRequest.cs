/*
 * Request for the latest releases of one project in a space, answered by
 * GetLatestReleasesForProjectResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class GetLatestReleasesForProjectRequest : IRequest<GetLatestReleasesForProjectRequest, GetLatestReleasesForProjectResponse>
    {
        /// <summary>
        /// Being protected, this constructor leaves the two-argument one as the only constructor
        /// outside code can call.
        /// </summary>
        protected GetLatestReleasesForProjectRequest() { }

        public GetLatestReleasesForProjectRequest(SpaceId spaceId, ProjectId projectId)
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
