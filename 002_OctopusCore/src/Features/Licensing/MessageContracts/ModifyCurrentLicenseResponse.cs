/*
 * A response to the license change command that wraps the resulting license resource. The public
 * constructor sets the required property, and the protected constructor leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class ModifyCurrentLicenseResponse
{
    protected ModifyCurrentLicenseResponse()
    {
    }

    public ModifyCurrentLicenseResponse(LicenseResource resource)
    {
        Resource = resource;
    }

    [Required]
    public LicenseResource Resource { get; set; }
}
