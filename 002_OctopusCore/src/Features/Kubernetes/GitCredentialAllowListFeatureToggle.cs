/*
 * Declares an InstanceFeatureToggle built on an IInstanceFeatureToggleSource, with an owner, a
 * removal deadline and DefaultValue true; unlike the OctopusFeatureToggle classes nearby, it
 * overrides no Slug.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes
{
    public class GitCredentialAllowListFeatureToggle : InstanceFeatureToggle
    {
        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        
        public GitCredentialAllowListFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
        {
        }

        public override bool DefaultValue => true;
    }
}
