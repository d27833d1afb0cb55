/*
 * Tentacle endpoint that reports the TentaclePassive style and may carry a proxy id, which is used
 * when disconnecting it.
 */
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    public class ListeningTentacleEndpointResource : TentacleEndpointResource, IListeningTentacleEndpointResource
    {
        public override CommunicationStyle CommunicationStyle => CommunicationStyle.TentaclePassive;

        public string? ProxyId { get; set; }
    }
}
