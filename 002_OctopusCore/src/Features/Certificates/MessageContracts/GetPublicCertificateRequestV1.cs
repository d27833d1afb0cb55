/*
 * Request and response messages for fetching a public certificate by id at system scope rather
 * than within a space. The response carries a name and the certificate as raw bytes.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Certificates.MessageContracts
{
    [MessageContract]
    public class GetPublicCertificateRequestV1 : IRequest<GetPublicCertificateRequestV1, GetPublicCertificateResponseV1>, ISystemScoped
    {
        protected GetPublicCertificateRequestV1()
        {
        }

        /// <summary>
        /// The id is a plain string here, not a typed certificate id.
        /// </summary>
        public GetPublicCertificateRequestV1(string id)
        {
            Id = id;
        }

        [Required]
        public string Id { get; set; }
    }

    [MessageContract]
    public class GetPublicCertificateResponseV1
    {
        protected GetPublicCertificateResponseV1()
        {
        }

        public GetPublicCertificateResponseV1(string name, byte[] certificate)
        {
            Name = name;
            Certificate = certificate;
        }

        [Required] public string Name { get; set; }
        [Required] public byte[] Certificate { get; set; }
    }
}
