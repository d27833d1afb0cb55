/*
 * Declares two instance feature toggles for common variable scoping and for common-variable scoped
 * deployments. Both are on by default and declare an owner and a removal date.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Model.Variables;

public class CommonVariableScopingFeatureToggle(IInstanceFeatureToggleSource config) : InstanceFeatureToggle(config)
{
    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override bool DefaultValue => true;
}

public class CommonVariableScopedDeploymentsFeatureToggle(IInstanceFeatureToggleSource config) : InstanceFeatureToggle(config)
{
    public override string Owner => "Fire and Motion Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override bool DefaultValue => true;
}
