/*
 * Asks for the environments of one space, optionally narrowed by ids, a channel or a project,
 * answered by GetAllEnvironmentsResponse.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts
{
    [MessageContract]
    public class GetAllEnvironmentsRequest : IRequest<GetAllEnvironmentsRequest, GetAllEnvironmentsResponse>,
                                             ISpaceScoped
    {
        protected GetAllEnvironmentsRequest() { }

        /// <summary>
        /// Sets only the space; all three filters start unset.
        /// </summary>
        public GetAllEnvironmentsRequest(SpaceId spaceId) { SpaceId = spaceId; }

        [Required(AllowEmptyStrings = false)]
        public SpaceId SpaceId { get; set; }
        /// <summary>
        /// String ids, not DeploymentEnvironmentId values, and with no initializer, so an unset
        /// list is null rather than empty as it is in GetEnvironmentsRequest.
        /// </summary>
        [Optional]
        public string[] Ids { get; set; }

        [Optional]
        public ChannelId ChannelId { get; set; }

        [Optional]
        public ProjectId ProjectId { get; set; }
    }
}
