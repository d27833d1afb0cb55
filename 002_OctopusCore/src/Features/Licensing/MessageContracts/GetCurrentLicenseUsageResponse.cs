/*
 * A response wrapping a license usage resource. The public constructor sets the required property,
 * and the protected parameterless constructor leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class GetCurrentLicenseUsageResponse
{
    protected GetCurrentLicenseUsageResponse()
    {
    }

    public GetCurrentLicenseUsageResponse(LicenseUsageResource resource)
    {
        Resource = resource;
    }

    [Required]
    public LicenseUsageResource Resource { get; set; }
}
