/*
 * Declares the instance feature toggle for recurring deployment freezes. It is on by default, and
 * its removal deadline falls one quarter earlier than the project freezes toggle.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.DeploymentFreezes;

public class RecurringDeploymentFreezesFeatureToggle : InstanceFeatureToggle
{
    public RecurringDeploymentFreezesFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2025);
    public override bool DefaultValue => true;
}
