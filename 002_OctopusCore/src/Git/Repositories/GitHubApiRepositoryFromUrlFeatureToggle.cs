/*
 * Declares the "github-api-repository-from-url" feature toggle with its owning team and planned
 * removal point, and keeps the base class default value.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Git.Repositories
{
    public class GitHubApiRepositoryFromUrlFeatureToggle : OctopusFeatureToggle
    {
        public GitHubApiRepositoryFromUrlFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }
        public override string Slug => "github-api-repository-from-url";
        public override string Owner => "Developer Experience Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
    }
}
