/*
 * Request contract asking for a project's intents by project name and space, converting both
 * strings into typed values when it is built.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectIntents.Bff.MessageContracts
{
    [MessageContract]
    public class GetProjectIntentsBffRequest : IRequest<GetProjectIntentsBffRequest, GetProjectIntentsBffResponse>
    {
        public GetProjectIntentsBffRequest(string projectName, string spaceId)
        {
            // Converting the strings to tiny types here means handlers receive typed values
            // instead of raw strings.
            ProjectName = projectName.ToProjectName();
            SpaceId = spaceId.ToSpaceId();
        }

        /// <summary>
        /// The parameterless constructor lets a serializer create the object and then fill in its
        /// properties.
        /// </summary>
        protected GetProjectIntentsBffRequest() // For serialization
        {
        }

        [Required]
        public ProjectName ProjectName { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
