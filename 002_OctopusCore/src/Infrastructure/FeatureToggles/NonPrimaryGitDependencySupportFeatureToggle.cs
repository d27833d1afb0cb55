/*
 * Defines the "non-primary-git-dependency-support" feature toggle, resolved through the source
 * given to the base class, with an owner, a removal deadline and a default value of true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class NonPrimaryGitDependencySupportFeatureToggle : OctopusFeatureToggle
    {
        public NonPrimaryGitDependencySupportFeatureToggle(IOctopusFeatureToggleSource config) : base(config)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "non-primary-git-dependency-support";

        public override bool DefaultValue => true;
    }
}
