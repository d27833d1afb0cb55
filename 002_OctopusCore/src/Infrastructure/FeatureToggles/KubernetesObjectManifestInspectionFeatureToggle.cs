/*
 * Defines the "kubernetes-object-manifest-inspection" feature toggle, resolved through the source
 * given to the base class, with an owner, a removal deadline and a default value of true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles
{
    public class KubernetesObjectManifestInspectionFeatureToggle : OctopusFeatureToggle
    {
        public KubernetesObjectManifestInspectionFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Modern Deployments Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);
        public override string Slug => "kubernetes-object-manifest-inspection";
        public override bool DefaultValue => true;
    }
}
