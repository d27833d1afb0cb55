/*
 * Instance-level feature toggle that is on by default, recording its owning team and the date by
 * which it should be removed.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class DisableTenantsFeatureToggle: InstanceFeatureToggle
{
    public DisableTenantsFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override bool DefaultValue => true;
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);

    public override string Owner => "Fire and Motion Team";
}
