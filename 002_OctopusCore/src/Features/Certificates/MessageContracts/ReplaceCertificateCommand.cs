/*
 * Command message that supplies new certificate data, with an optional password, for an existing
 * certificate in a space. The response returns the resulting resource as Replaced.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Certificates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts
{
    [MessageContract]
    public class ReplaceCertificateCommand : ICommand<ReplaceCertificateCommand, ReplaceCertificateResponse>, ISpaceScoped
    {
        protected ReplaceCertificateCommand()
        {
        }

        public ReplaceCertificateCommand(SpaceId spaceId, CertificateId id, string certificateData)
        {
            SpaceId = spaceId;
            Id = id;
            CertificateData = certificateData;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public CertificateId Id { get; set; }

        /// <summary>
        /// The certificate data is sent as a string, and nothing in this message checks its content
        /// or format.
        /// </summary>
        [Required]
        public string CertificateData { get; set; }

        /// <summary>
        /// Optional, so certificate data that has no password can be sent with this left null.
        /// </summary>
        [Optional]
        public string Password { get; set; }
    }

    [MessageContract]
    public class ReplaceCertificateResponse
    {
        public ReplaceCertificateResponse(Resources.CertificateResource replaced)
        {
            Replaced = replaced;
        }

        protected ReplaceCertificateResponse()
        {
        }

        [Required] public Resources.CertificateResource Replaced { get; set; }
    }
}
