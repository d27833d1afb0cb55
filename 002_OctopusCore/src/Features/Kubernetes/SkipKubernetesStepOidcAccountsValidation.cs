/*
 * Feature toggle with slug skip-kubernetes-step-oidc-accounts-validation, defaulting to true, that
 * gates skipping OIDC account validation on Kubernetes steps; it is built on the toggle source
 * passed to its base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Kubernetes;
public class SkipKubernetesStepOidcAccountsValidation : OctopusFeatureToggle
{
    public SkipKubernetesStepOidcAccountsValidation(IOctopusFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2025);

    public override string Slug => "skip-kubernetes-step-oidc-accounts-validation";
    public override bool DefaultValue => true;
}
