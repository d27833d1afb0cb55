using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Sagas;

/// <summary>
/// When on, deleted spaces are cleaned up by the saga on the core service bus instead of by a
/// "DeleteSpaces" server task. Off by default.
/// </summary>
public class DeleteSpacesSagaFeatureToggle : InstanceFeatureToggle
{
    public DeleteSpacesSagaFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
}
