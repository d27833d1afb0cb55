/*
 * Thumbprint and Uri for a Tentacle endpoint, plus an optional signature algorithm.
 */
namespace Octopus.Core.Resources.Endpoints
{
    public interface ITentacleEndpointResource
    {
        string Thumbprint { get; set; }
        string Uri { get; set; }
        
        string? CertificateSignatureAlgorithm { get; set; }
    }
}
