/*
 * Declares the "argocd-sync" feature toggle, which is on by default, reads its value from the
 * given source and carries a removal deadline.
 */
using Octopus.FeatureToggles;
using NodaTime;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ArgoCDSyncFeatureToggle: OctopusFeatureToggle
{
    public ArgoCDSyncFeatureToggle(IOctopusFeatureToggleSource source) : base(source) { }
    public override string Slug => "argocd-sync";
    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
    public override bool DefaultValue => true;
}
