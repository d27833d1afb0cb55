/*
 * A response wrapping the current license resource. The public constructor sets the required
 * property, and the protected parameterless constructor leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class GetCurrentLicenseResponse
{
    protected GetCurrentLicenseResponse()
    {
    }

    public GetCurrentLicenseResponse(LicenseResource resource)
    {
        Resource = resource;
    }

    [Required]
    public LicenseResource Resource { get; set; }
}
