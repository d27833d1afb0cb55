/*
 * Declares an instance-level feature toggle that reads its value through the injected source and
 * is on by default. It also records an owning team and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.DeploymentFreezes;

public class DeploymentFreezeByTenantFeatureToggle : InstanceFeatureToggle
{
    public DeploymentFreezeByTenantFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    public override bool DefaultValue => true;
}
