/*
 * Message contract asking to export one certificate from a space. Only the space and certificate
 * ids are required and set by the constructor. Format, PEM options, password and private key
 * inclusion are all nullable, so an omitted choice can be told apart from an explicit one.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Certificates;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class ExportCertificateRequest : IRequest<ExportCertificateRequest, ExportCertificateResponse>, ISpaceScoped
{
    public ExportCertificateRequest(SpaceId spaceId, CertificateId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected ExportCertificateRequest() { }

    [Required] public CertificateId Id { get; set; } = null!;
    [Required] public SpaceId SpaceId { get; set; } = null!;
    [Optional] public CertificateFormat? Format { get; set; }
    [Optional] public CertificateExportPemOptions? PemOptions { get; set; }
    [Optional] public string? Password { get; set; }
    [Optional] public bool? IncludePrivateKey { get; set; }
}
