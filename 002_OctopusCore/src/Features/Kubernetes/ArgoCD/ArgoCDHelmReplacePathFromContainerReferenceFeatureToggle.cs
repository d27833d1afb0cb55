/*
 * Defines a feature toggle that is read through the injected source and has a slug, an owning team
 * and a planned removal deadline. It has no DefaultValue override, so the base class default
 * applies.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes.ArgoCD;

public class ArgoCDHelmReplacePathFromContainerReferenceFeatureToggle(IOctopusFeatureToggleSource source)
    : OctopusFeatureToggle(source)
{
    public override string Slug => "argo-cd-helm-replace-path-from-container-reference";
    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
