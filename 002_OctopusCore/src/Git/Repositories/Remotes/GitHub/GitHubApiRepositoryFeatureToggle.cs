/*
 * Defines the "github-api-repository" feature toggle, resolved through the source given to the
 * base class, with an owner and a removal deadline, and overrides its default value to false.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Git.Repositories.Remotes.GitHub
{
    public class GitHubApiRepositoryFeatureToggle : OctopusFeatureToggle
    {
        public GitHubApiRepositoryFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
        {
        }

        public override string Owner => "Developer Experience Team";
        public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
        public override string Slug => "github-api-repository";
        
        public override bool DefaultValue => false;
    }
}
