/*
 * Abstract base for a Tentacle's thumbprint, URI and certificate signature algorithm. Each
 * subclass fixes the communication mode.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public abstract class TentacleEndpointConfigurationResource : ITentacleEndpointResource
    {
        protected TentacleEndpointConfigurationResource()
        {
        }

        protected TentacleEndpointConfigurationResource(string? thumbprint, string? uri)
        {
            Thumbprint = thumbprint;
            Uri = uri;
        }

        public string? Thumbprint { get; set; }
        public string? Uri { get; set; }
        /// <summary>
        /// Abstract and read-only, so the mode comes from the concrete type and cannot be set on an
        /// instance.
        /// </summary>
        public abstract TentacleCommunicationModeResource CommunicationMode { get; }
        public string? CertificateSignatureAlgorithm { get; set; }
    }
}
