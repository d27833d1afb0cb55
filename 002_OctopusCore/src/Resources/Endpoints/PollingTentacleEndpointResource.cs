/*
 * Tentacle endpoint that reports the TentacleActive style and, unlike the listening endpoint,
 * carries no proxy id.
 */
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    public class PollingTentacleEndpointResource : TentacleEndpointResource, IPollingTentacleEndpointResource
    {
        public override CommunicationStyle CommunicationStyle => CommunicationStyle.TentacleActive;
    }
}
