/*
 * Message contract asking to delete one certificate in a space. The public constructor sets both
 * required ids; the null! initialisers only satisfy nullable checks for the protected constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Certificates;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class DeleteCertificateCommand : ICommand<DeleteCertificateCommand, DeleteCertificateResponse>, ISpaceScoped
{
    public DeleteCertificateCommand(SpaceId spaceId, CertificateId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected DeleteCertificateCommand() { }
    [Required] public SpaceId SpaceId { get; set; } = null!;
    [Required] public CertificateId Id { get; set; } = null!;
}
