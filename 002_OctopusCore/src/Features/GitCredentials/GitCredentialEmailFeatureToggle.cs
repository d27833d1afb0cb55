/*
 * Declares a feature toggle, read through the injected toggle source, that gates Git credential
 * email support; its slug identifies it and it carries a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.GitCredentials;

public class GitCredentialEmailFeatureToggle : OctopusFeatureToggle
{
    public GitCredentialEmailFeatureToggle(IOctopusFeatureToggleSource source): base(source)
    {
    }

    public override string Slug => "git-credential-email-support";
    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
