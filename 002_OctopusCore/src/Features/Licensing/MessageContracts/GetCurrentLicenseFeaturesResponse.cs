/*
 * A response listing enabled license feature ids. The public constructor sets the required array,
 * and the protected parameterless constructor leaves it unset.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Licensing.LicenseKeys;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Licensing.MessageContracts;

[MessageContract]
public class GetCurrentLicenseFeaturesResponse
{
    protected GetCurrentLicenseFeaturesResponse()
    {
    }

    public GetCurrentLicenseFeaturesResponse(LicenseFeatureId[] enabledFeatures)
    {
        EnabledFeatures = enabledFeatures;
    }

    [Required]
    public LicenseFeatureId[] EnabledFeatures { get; set; }
}
