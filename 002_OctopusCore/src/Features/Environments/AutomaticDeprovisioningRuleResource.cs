/*
 * Carries expiry days and hours as a settable resource and turns them into the model's
 * deprovisioning rule by passing both values, unchanged, to its constructor.
 */
using Octopus.Core.Model.Environments;

namespace Octopus.Core.Features.Environments;

public class AutomaticDeprovisioningRuleResource
{
    public int ExpiryDays { get; set; }
    public int ExpiryHours { get; set; }
}

public static class AutomaticDeprovisioningRuleResourceExtensionMethods
{
    public static AutomaticDeprovisioningRule ToAutomaticDeprovisioningRule(this AutomaticDeprovisioningRuleResource resource)
    {
        return new AutomaticDeprovisioningRule(resource.ExpiryDays, resource.ExpiryHours);
    }
}
