/*
 * System-scoped request for one certificate configuration, answered by
 * GetCertificateConfigurationByIdResponse.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Configuration.Certificates;

/// <summary>
/// Looks up one certificate configuration by its id.
/// </summary>
[MessageContract]
public class GetCertificateConfigurationByIdRequest : IRequest<GetCertificateConfigurationByIdRequest, GetCertificateConfigurationByIdResponse>, ISystemScoped
{
    /// <summary>
    /// For deserializers; the public constructor is the way to build one with its required id.
    /// </summary>
    protected GetCertificateConfigurationByIdRequest()
    {
    }

    public GetCertificateConfigurationByIdRequest(CertificateConfigurationId id)
    {
        Id = id;
    }

    [Required]
    public CertificateConfigurationId Id { get; set; } = default!;
}
