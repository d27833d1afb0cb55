/*
 * Wraps the certificate usage resource returned for a usage query. The protected constructor
 * exists only for deserialization.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Certificates.MessageContracts;

public class GetCertificateUsagesResponse 
{
    public GetCertificateUsagesResponse(CertificateUsageResource resource)
    {
        Resource = resource;
    }
    protected GetCertificateUsagesResponse()
    {
        // This empty constructor is required for deserialization
    }
    /// <summary>
    /// Marked Required, so a valid response always carries the usage resource.
    /// </summary>
    [Required] public CertificateUsageResource Resource { get; set; }
}
