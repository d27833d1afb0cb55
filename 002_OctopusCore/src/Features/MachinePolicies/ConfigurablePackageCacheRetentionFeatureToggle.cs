/*
 * Declares the configurable-package-cache-retention OctopusFeatureToggle, with its owning team, a
 * removal deadline from FeatureToggleSignificantDates.EndOfQ4 and a default value of true; the
 * constructor only forwards its source.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.MachinePolicies;

public class ConfigurablePackageCacheRetentionFeatureToggle : OctopusFeatureToggle
{
    public ConfigurablePackageCacheRetentionFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "configurable-package-cache-retention";
    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override bool DefaultValue => true;
}
