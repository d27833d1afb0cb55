/*
 * Declares a space-scoped request for certificates and its response listing certificate resources.
 * Ids defaults to an empty array rather than null, so it can be enumerated even when a caller
 * never sets it. The public constructor sets only the space id, and the response constructor takes
 * the finished collection.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Certificates.MessageContracts;

[MessageContract]
public class GetAllCertificatesRequest : IRequest<GetAllCertificatesRequest, GetAllCertificatesResponse>, ISpaceScoped
{
    [Optional] public IReadOnlyCollection<string> Ids { get; set; } = Array.Empty<string>();

    protected GetAllCertificatesRequest() { }
    public GetAllCertificatesRequest(SpaceId spaceId) => SpaceId = spaceId;
    [Required] public SpaceId SpaceId { get; set; } = null!;
}

[MessageContract]
public class GetAllCertificatesResponse
{
    protected GetAllCertificatesResponse() { }

    public GetAllCertificatesResponse(IReadOnlyCollection<CertificateResource> certificates)
    {
        Certificates = certificates;
    }

    [Required] public IReadOnlyCollection<CertificateResource> Certificates { get; set; }
}
