/*
 * Response message carrying the certificate resources returned for a GetCertificatesRequest.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Certificates.MessageContracts
{
    [MessageContract]
    public class GetCertificatesResponse
    {
        public GetCertificatesResponse(ResourceCollection<CertificateResource> resources)
        {
            Resources = resources;
        }

        /// <summary>
        /// Leaves Resources null; the other constructor sets the required collection.
        /// </summary>
        protected GetCertificatesResponse()
        {
        }

        [Required] public ResourceCollection<CertificateResource> Resources { get; set; }
    }
}
