/*
 * Declares an instance-level feature toggle whose default is true, with an owner and a removal
 * deadline for the base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Infrastructure;

public class AiFeatureToggle(IInstanceFeatureToggleSource config) : InstanceFeatureToggle(config)
{
    public override bool DefaultValue => true;

    public override string Owner => "AI Foundations Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ3(2026);
}
