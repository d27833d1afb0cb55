/*
 * Declares the enable-databus-retention feature toggle, read through the injected toggle source
 * and on by default, with a planned removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.ServiceBus.DataBus;

public class EnableDataBusRetentionFeatureToggle(IOctopusFeatureToggleSource source) : OctopusFeatureToggle(source)
{
    public override string Slug => "enable-databus-retention";
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);
    public override bool DefaultValue => true;
}
