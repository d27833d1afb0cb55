/*
 * Declares the "github-api-repository" feature toggle, off by default, together with its owning
 * team and planned removal point.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Git.Repositories;

public class GitHubApiRepositoryFeatureToggle : OctopusFeatureToggle
{
    public GitHubApiRepositoryFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Developer Experience Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
    public override string Slug => "github-api-repository";
    public override bool DefaultValue => false;
}
