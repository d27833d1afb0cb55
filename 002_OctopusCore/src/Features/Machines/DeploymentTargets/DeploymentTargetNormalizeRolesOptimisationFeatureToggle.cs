/*
 * Feature toggle read only from environment variables and on by default, with an owning team and a
 * removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Machines.DeploymentTargets;

public class DeploymentTargetNormalizeRolesOptimisationFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Server at Scale Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2024);
    public override bool DefaultValue => true;
}
