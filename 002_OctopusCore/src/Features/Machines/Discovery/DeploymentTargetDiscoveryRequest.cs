/*
 * Discovery request for a deployment target. It pairs endpoint connection details with a space
 * partition and reads its SpaceId from that partition.
 */
using Octopus.Core.Model;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Machines.Discovery
{
    public class DeploymentTargetDiscoveryRequest : IMayHaveSpace, IDiscoveryRequest
    {
        private readonly ISpecificSpacePartition spacePartition;

        public DeploymentTargetDiscoveryRequest(DiscoveryEndpointDetails endpointDetails, ISpecificSpacePartition spacePartition)
        {
            this.spacePartition = spacePartition;

            EndpointDetails = endpointDetails;
        }

        /// <summary>
        /// Derived from the partition on each read, so it always follows the partition's current
        /// space.
        /// </summary>
        public SpaceId SpaceId => spacePartition.Space.Id.ToSpaceId();

        public string Id { get; }

        public DiscoveryEndpointDetails EndpointDetails { get; }

        public void ChangeSpaceId(SpaceId spaceId)
        {
        }
    }
}
