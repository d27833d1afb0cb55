/*
 * Defines a feature toggle read through the injected toggle source, identified by its slug and
 * carrying an owner and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Git;

public class DisableGitProgressMessagesFeatureToggle : OctopusFeatureToggle
{
    public DisableGitProgressMessagesFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "disable-git-progress-messages";
    public override string Owner => "Developer Experience Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
