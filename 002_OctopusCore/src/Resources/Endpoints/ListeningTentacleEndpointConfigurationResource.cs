/*
 * Configuration resource for a listening tentacle, built from a thumbprint and URI, that reports
 * the listening mode and may carry a proxy id.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public class ListeningTentacleEndpointConfigurationResource : TentacleEndpointConfigurationResource, IListeningTentacleEndpointResource
    {
        protected ListeningTentacleEndpointConfigurationResource()
        {
        }      
        
        public ListeningTentacleEndpointConfigurationResource(string thumbprint, string uri) : base(thumbprint, uri)
        {
        }


        public override TentacleCommunicationModeResource CommunicationMode => TentacleCommunicationModeResource.Listening;
        /// <summary>
        /// When this is null, LoadProxy in the disconnect handler skips the proxy lookup.
        /// </summary>
        public string? ProxyId { get; set; }
    }
}
