/*
 * A response wrapping a license status resource. The public constructor sets the required
 * property, and the protected parameterless constructor leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class GetCurrentLicenseStatusResponse
{
    protected GetCurrentLicenseStatusResponse()
    {
    }

    public GetCurrentLicenseStatusResponse(LicenseStatusResource resource)
    {
        Resource = resource;
    }

    [Required]
    public LicenseStatusResource Resource { get; set; }
}
