/*
 * Instance-level feature toggle for Entity Framework logging that defaults to on and reports an
 * owner and a removal deadline to its base class.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Persistence.Database;

public class EntityFrameworkLoggingFeatureToggle : InstanceFeatureToggle
{
    public EntityFrameworkLoggingFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Backend Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2024);
    public override bool DefaultValue => true;
}
