/*
 * Declares an instance-level feature toggle that is enabled by default and read through the given
 * source, with an owning team and a removal deadline.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Features.UserSessions;

public class UserSessionsFeatureToggle : InstanceFeatureToggle
{
    public UserSessionsFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Product Growth Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2024);
    public override bool DefaultValue => true;
}
