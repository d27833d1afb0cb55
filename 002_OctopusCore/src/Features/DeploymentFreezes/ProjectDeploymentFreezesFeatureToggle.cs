/*
 * Declares the instance feature toggle for project deployment freezes. It is on by default and
 * carries an owner and a removal deadline from FeatureToggleSignificantDates.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.DeploymentFreezes;

public class ProjectDeploymentFreezesFeatureToggle : InstanceFeatureToggle
{
    public ProjectDeploymentFreezesFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
    public override bool DefaultValue => true;
}
