/*
 * Reply contract carrying the configured feature toggles, marked Required. The public constructor
 * stores the given collection reference, while the protected one leaves it unset.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Infrastructure.FeatureToggles.MessageContracts;
    
[MessageContract]
public class GetFeatureToggleConfigurationResponse
{
    protected GetFeatureToggleConfigurationResponse()
    {
    }

    public GetFeatureToggleConfigurationResponse(IReadOnlyCollection<ConfiguredFeatureToggle> featureToggles)
    {
        FeatureToggles = featureToggles;
    }
    
    [Required]
    public IReadOnlyCollection<ConfiguredFeatureToggle> FeatureToggles { get; set; }
}
