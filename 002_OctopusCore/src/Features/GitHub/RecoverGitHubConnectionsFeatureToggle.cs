/*
 * Declares the feature toggle with the slug recover-github-connections. Its state is read from the
 * injected toggle source through the base class, and it also records an owning team and a planned
 * removal instant.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.GitHub;

public class RecoverGitHubConnectionsFeatureToggle : OctopusFeatureToggle
{
    public RecoverGitHubConnectionsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "recover-github-connections";
    public override string Owner => "Developer Experience Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
