/*
 * Declares an instance-level feature toggle that reads its value through the injected source and
 * is off by default. It also records an owning team and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deployments;

public class LifecyclePhasePriorityDeploymentFeatureToggle : InstanceFeatureToggle
{
    public LifecyclePhasePriorityDeploymentFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    public override bool DefaultValue => false;
}
