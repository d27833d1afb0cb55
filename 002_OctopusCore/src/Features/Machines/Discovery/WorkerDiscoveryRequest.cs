/*
 * Discovery request for a worker, built the same way as the deployment target request. It has
 * endpoint details plus a SpaceId that is read from the given partition.
 */
using Octopus.Core.Model;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Machines.Discovery
{
    public class WorkerDiscoveryRequest : IMayHaveSpace, IDiscoveryRequest
    {
        private readonly ISpecificSpacePartition spacePartition;

        public WorkerDiscoveryRequest(DiscoveryEndpointDetails endpointDetails, ISpecificSpacePartition spacePartition)
        {
            this.spacePartition = spacePartition;

            EndpointDetails = endpointDetails;
        }

        /// <summary>
        /// Evaluated on every access from the partition rather than stored.
        /// </summary>
        public SpaceId SpaceId => spacePartition.Space.Id.ToSpaceId();

        public string Id { get; }

        public DiscoveryEndpointDetails EndpointDetails { get; }
    }
}
