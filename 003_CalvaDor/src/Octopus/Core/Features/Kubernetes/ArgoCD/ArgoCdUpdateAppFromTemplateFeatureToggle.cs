using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    /// <summary>
    /// Whether the Argo CD "update application from template" steps are offered in the step
    /// template picker. Off by default, so they stay hidden unless the toggle source enables it.
    /// The slug follows the other Argo CD toggles' form.
    /// </summary>
    public class ArgoCdUpdateAppFromTemplateFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
    {
        public override string Slug => "argocd-update-app-from-template";
        public override string Owner => "Modern Deployments Team";

        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
        public override bool DefaultValue => false;
    }
}
