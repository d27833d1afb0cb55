using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations.CreateBranchDeprecation;

/// <summary>
/// Older instances of Octopus will still be using the legacy mode endpoint. Once major versions
/// have changed we can retire this.
/// </summary>
public class CreateBranchLegacyModeFeatureToggle : InstanceFeatureToggle
{
    /// <summary>
    /// Instance switch for create-branch legacy mode. It is paired with the stored setting in
    /// CreateBranchLegacyMode.
    /// </summary>
    public CreateBranchLegacyModeFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Productive Engineering Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2025);

    public override string? FollowUp => "Hard deletion due in Q1 2025.";
}
