/*
 * Asks for the extension settings metadata of one environment in a space, answered by
 * GetEnvironmentMetadataResponse with a list of DeploymentEnvironmentSettingsMetadata.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts
{
    [MessageContract]
    public class GetEnvironmentMetadataRequest: IRequest<GetEnvironmentMetadataRequest, GetEnvironmentMetadataResponse>, ISpaceScoped
    {
        /// <summary>
        /// Takes the environment id first and the space second, the reverse of the other requests
        /// here, so positional callers must keep this order.
        /// </summary>
        public GetEnvironmentMetadataRequest(DeploymentEnvironmentId environmentId, SpaceId spaceId)
        {
            EnvironmentId = environmentId;
            SpaceId = spaceId;
        }

        protected GetEnvironmentMetadataRequest() { }

        [Required]
        public DeploymentEnvironmentId EnvironmentId { get; set; }
        
        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
