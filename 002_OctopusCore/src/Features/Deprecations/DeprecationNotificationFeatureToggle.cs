/*
 * Declares a toggle on InstanceFeatureToggle whose default is true, with an owner label and a
 * removal instant.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.Deprecations;

public class DeprecationNotificationFeatureToggle : InstanceFeatureToggle
{
    public DeprecationNotificationFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Productive Engineering Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ4(2023);

    public override bool DefaultValue => true;
}
