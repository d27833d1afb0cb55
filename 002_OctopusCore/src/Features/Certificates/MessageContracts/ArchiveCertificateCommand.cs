/*
 * Message contract asking to archive one certificate in a space. Both ids are required, and the
 * public constructor sets them together beside a protected parameterless one.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Certificates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class ArchiveCertificateCommand : ICommand<ArchiveCertificateCommand, ArchiveCertificateResponse>, ISpaceScoped
{
    [Required] public SpaceId SpaceId { get; set; }
    [Required] public CertificateId Id { get; set; }

    protected ArchiveCertificateCommand() { }

    public ArchiveCertificateCommand(SpaceId spaceId, CertificateId id)
    {
        SpaceId = spaceId;
        Id = id;
    }
}
