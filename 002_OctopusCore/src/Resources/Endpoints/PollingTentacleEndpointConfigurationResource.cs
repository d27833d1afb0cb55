/*
 * Configuration resource for a polling tentacle, built from a thumbprint and URI, that reports the
 * polling communication mode.
 */
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    public class PollingTentacleEndpointConfigurationResource : TentacleEndpointConfigurationResource, IPollingTentacleEndpointResource
    {
        protected PollingTentacleEndpointConfigurationResource()
        {
        }

        public PollingTentacleEndpointConfigurationResource(string thumbprint, string uri) : base(thumbprint, uri)
        {
        }


        /// <summary>
        /// Unlike the listening variant it has no proxy id, so no proxy is ever loaded for polling
        /// endpoints.
        /// </summary>
        public override TentacleCommunicationModeResource CommunicationMode => TentacleCommunicationModeResource.Polling;
    }
}
