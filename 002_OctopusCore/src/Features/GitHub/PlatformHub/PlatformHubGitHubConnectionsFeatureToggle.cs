/*
 * Feature toggle identified by the slug below, consulted by the get, list, installation, modify
 * and refresh handlers for PlatformHub GitHub connections.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.GitHub.PlatformHub;

public class PlatformHubGitHubConnectionsFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Owner => "Modelling at Scale Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);

    public override string Slug => "platform-hub-github-connections";
}
