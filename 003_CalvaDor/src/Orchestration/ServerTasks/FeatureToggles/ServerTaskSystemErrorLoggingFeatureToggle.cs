/*
 * Instance-level feature switch whose state comes from the injected source handed to the base
 * class, with no default override.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Orchestration.ServerTasks.FeatureToggles;

public class ServerTaskSystemErrorLoggingFeatureToggle : InstanceFeatureToggle
{
    public ServerTaskSystemErrorLoggingFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
}
