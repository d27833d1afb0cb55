using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.Logging;

/// <summary>
/// Reads its state only from an environment variable.
/// </summary>
public class FeatureToggleLoggingFeatureToggle : EnvironmentVariableOnlyFeatureToggle
{
    public override string Owner => "Backend Foundations Team";
    /// <summary>
    /// Instant.MaxValue means no removal date is enforced.
    /// </summary>
    public override Instant ToBeRemovedBy => Instant.MaxValue; // We have no defined plans to remove this feature toggle (at the moment it is one step away from being an environment variable, at least in Octopus Cloud its controlled by an Instance level environment variable)
}
