/*
 * Command message that unarchives one certificate in a space, identified by SpaceId and Id.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Certificates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts
{
    [MessageContract]
    public class UnarchiveCertificateCommand : ICommand<UnarchiveCertificateCommand, UnarchiveCertificateResponse>, ISpaceScoped
    {
        public UnarchiveCertificateCommand(SpaceId spaceId, CertificateId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        /// <summary>
        /// Leaves both required ids unset; the public constructor fills them.
        /// </summary>
        protected UnarchiveCertificateCommand()
        {
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public CertificateId Id { get; set; }
    }

    /// <summary>
    /// The response defines no properties and carries no data back.
    /// </summary>
    [MessageContract]
    public class UnarchiveCertificateResponse
    {
        public UnarchiveCertificateResponse()
        {
        }
    }
}
