/*
 * Declares a feature toggle whose state is read from the supplied source. It is identified by its
 * slug and carries the owning team and a removal deadline as metadata.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Machines.DeploymentTargets
{
    public class DeploymentTargetsPageUpliftFeatureToggle : OctopusFeatureToggle
    {
        public DeploymentTargetsPageUpliftFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Product Growth Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);

        public override string Slug => "deployment-targets-page-uplift";
    }
}
