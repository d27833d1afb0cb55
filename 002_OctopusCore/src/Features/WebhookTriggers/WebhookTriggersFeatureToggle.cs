/*
 * Declares the webhook-triggers feature toggle, read through the given toggle source, with its
 * owning team and planned removal point.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.WebhookTriggers;

public class WebhookTriggersFeatureToggle(IOctopusFeatureToggleSource config) : OctopusFeatureToggle(config)
{
    public override string Slug => "webhook-triggers";
    public override string Owner => "Fire and Motion Team";

    public override Instant ToBeRemovedBy =>
        FeatureToggleSignificantDates.EndOfQ4(2026);
}
