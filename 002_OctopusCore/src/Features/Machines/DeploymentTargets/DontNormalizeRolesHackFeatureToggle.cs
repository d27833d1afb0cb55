/*
 * Declares an environment-variable-only feature toggle that is off by default and has a planned
 * removal date.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public class DontNormalizeRolesHackFeatureToggle : EnvironmentVariableOnlyFeatureToggle
    {
        public override string Owner => "Executions Foundations Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
        public override bool DefaultValue => false;
    }
}
