/*
 * Declares an instance-level feature toggle whose default is false, with an owner and a removal
 * deadline for the toggle base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Infrastructure;

public class AgentFrameworkFeatureToggle(IInstanceFeatureToggleSource config) : InstanceFeatureToggle(config)
{
    public override bool DefaultValue => false;

    public override string Owner => "AI Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2026);
}
