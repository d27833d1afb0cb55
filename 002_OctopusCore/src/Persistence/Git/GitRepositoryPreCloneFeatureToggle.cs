/*
 * Instance-level feature toggle that gates the startup pre-clone of recently used Git
 * repositories; GitRepositoryInitializer returns at once when it is disabled.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Persistence.Git;

public class GitRepositoryPreCloneFeatureToggle : InstanceFeatureToggle
{
    public GitRepositoryPreCloneFeatureToggle(IInstanceFeatureToggleSource source) : base(source)
    {
    }

    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
}
