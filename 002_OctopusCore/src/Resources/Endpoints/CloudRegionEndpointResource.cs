/*
 * Describes a cloud-region endpoint: it reports no communication style and may name a default
 * worker pool.
 */
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    public class CloudRegionEndpointResource : EndpointResource
    {
        public override CommunicationStyle CommunicationStyle => CommunicationStyle.None;

        public string? DefaultWorkerPoolId { get; set; }
    }
}
