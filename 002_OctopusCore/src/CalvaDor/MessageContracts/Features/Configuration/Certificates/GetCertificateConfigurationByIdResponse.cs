/*
 * Reply message that wraps the certificate configuration resource found.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Configuration.Certificates;

/// <summary>
/// The certificate configuration that was asked for.
/// </summary>
[MessageContract]
public class GetCertificateConfigurationByIdResponse
{
    /// <summary>
    /// For deserializers; CertificateConfiguration stays unset until they fill it, though it is
    /// marked Required.
    /// </summary>
    protected GetCertificateConfigurationByIdResponse()
    {
    }

    public GetCertificateConfigurationByIdResponse(CertificateConfigurationResource certificateConfiguration)
    {
        CertificateConfiguration = certificateConfiguration;
    }

    [Required]
    public CertificateConfigurationResource CertificateConfiguration { get; set; } = default!;
}
