/*
 * Declares a feature toggle read through the given toggle source under a fixed slug, with an
 * owning team and a planned removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ManifestInspection
{
    public class KubernetesManifestInspectionDiffsV3FeatureToggle : OctopusFeatureToggle
    {
        public KubernetesManifestInspectionDiffsV3FeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Modern Deployments Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);

        public override string Slug => "kubernetes-manifest-inspection-diffs-v3";

        /// <summary>
        /// With a default of true, the toggle reads as on wherever the base class falls back to its
        /// default.
        /// </summary>
        public override bool DefaultValue => true;
    }
}
