using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Communications.Tentacle.Redis;

/// <summary>
///     This feature toggle is to enable redis for pull-thru-queues on calvador
/// </summary>
public class RedisPRQFeatureToggle : InstanceFeatureToggle
{
    /// <summary>
    /// Instance-level toggle whose on or off state comes from the supplied source.
    /// </summary>
    public RedisPRQFeatureToggle(IInstanceFeatureToggleSource config)
        : base(config)
    {
    }

    public override string Owner => "Server at Scale Team";
    /// <summary>
    /// The toggle should be removed by the end of Q4 2025.
    /// </summary>
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2025);
}
