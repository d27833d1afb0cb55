using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    /// <summary>
    /// Instance toggle controlling the AzureRM deprecation; it is off by default so that existing
    /// scripts keep working.
    /// </summary>
    public class AzureRMDeprecationFeatureToggle : InstanceFeatureToggle
    {
        public AzureRMDeprecationFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
        // Default to false so we remain compatible with any existing legacy scripts
        public override bool DefaultValue => false;
    }
}
