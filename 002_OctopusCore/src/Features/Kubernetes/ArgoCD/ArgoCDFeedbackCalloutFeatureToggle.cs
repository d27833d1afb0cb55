/*
 * Defines a feature toggle that is read through the injected toggle source and has a slug, an
 * owning team and a planned removal deadline. Its DefaultValue override returns true.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ArgoCDFeedbackCalloutFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Slug => "argocd-feedback-callout";
    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override bool DefaultValue => true;
}
