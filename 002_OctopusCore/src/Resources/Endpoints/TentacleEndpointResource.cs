/*
 * Abstract endpoint type for Tentacle machines that adds a thumbprint, a URI, optional version
 * details and a signature algorithm to EndpointResource.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Resources.Endpoints
{
    public abstract class TentacleEndpointResource : EndpointResource, ITentacleEndpointResource
    {
        /// <summary>
        /// Required fails validation on null or empty strings and shows this message. The nullable
        /// type only matters before validation runs.
        /// </summary>
        [Required(ErrorMessage = "Please provide a thumbprint for this machine.")]
        public string? Thumbprint { get; set; }

        [Required(ErrorMessage = "Please provide a Uri for this machine")]
        public string? Uri { get; set; }

        public TentacleDetailsResource? TentacleVersionDetails { get; set; }

        public string? CertificateSignatureAlgorithm { get; set; }
    }
}
