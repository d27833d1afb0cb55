/*
 * Space-scoped request to read one build information record by its id within a given space. It is
 * answered with a GetBuildInformationByIdResponse.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.BuildInformation.MessageContracts
{
    [MessageContract]
    public class GetBuildInformationByIdRequest : IRequest<GetBuildInformationByIdRequest, GetBuildInformationByIdResponse>, ISpaceScoped
    {
        [Required] public SpaceId SpaceId { get; set; } = null!;
        [Required] public BuildInformationId Id { get; set; } = null!;

        /// <summary>
        /// Both the space id and the record id are required; the protected constructor leaves them
        /// unset.
        /// </summary>
        public GetBuildInformationByIdRequest(SpaceId spaceId, BuildInformationId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        protected GetBuildInformationByIdRequest()
        {
        }
    }
}
