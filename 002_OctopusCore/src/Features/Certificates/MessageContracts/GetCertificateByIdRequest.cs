/*
 * Declares a space-scoped request for one certificate and its response. Here the id is a plain
 * string, whereas the archive, delete and export contracts use CertificateId. Each contract has a
 * public constructor that sets every required property, plus a protected parameterless one.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class GetCertificateByIdRequest : IRequest<GetCertificateByIdRequest, GetCertificateByIdResponse>, ISpaceScoped
{
    public GetCertificateByIdRequest(SpaceId spaceId, string id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    protected GetCertificateByIdRequest() { }
    [Required] public SpaceId SpaceId { get; set; } = null!;
    [Required] public string Id { get; set; } = null!;
}

[MessageContract]
public class GetCertificateByIdResponse
{
    public GetCertificateByIdResponse(CertificateResource resource) => Resource = resource;
    protected GetCertificateByIdResponse() { }
    [Required] public CertificateResource Resource { get; set; } = null!;
}
