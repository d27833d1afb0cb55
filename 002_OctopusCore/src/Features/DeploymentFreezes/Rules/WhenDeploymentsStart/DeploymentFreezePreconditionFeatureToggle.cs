/*
 * Feature toggle, keyed by its slug, that DeploymentFreezeServerTaskPrecondition consults in
 * AppliesTo before any freeze lookup is made.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.DeploymentFreezes.Rules.WhenDeploymentsStart;

public class DeploymentFreezePreconditionFeatureToggle : OctopusFeatureToggle
{
    public DeploymentFreezePreconditionFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }
    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
    public override string Slug => "deployment-freeze-precondition";
}
