using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.ExecutionsV2;

/// <summary>
/// This feature toggle is for controlling the usage of the FrozenApplyRetentionStepController when processing Orchestration Jobs.
/// </summary>
public class UseFrozenApplyRetentionStepControllerFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    /// <summary>
    /// Team that owns the toggle and is responsible for removing it.
    /// </summary>
    public override string Owner => "Server at Scale Team";
    /// <summary>
    /// The date by which this toggle is due to be removed.
    /// </summary>
    public override Instant ToBeRemovedBy { get; } = FeatureToggleSignificantDates.EndOfQ3(2025);
}
