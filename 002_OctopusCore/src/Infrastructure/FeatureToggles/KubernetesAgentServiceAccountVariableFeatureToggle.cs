/*
 * Instance feature toggle with a named owner and a removal instant from
 * FeatureToggleSignificantDates.EndOfQ1. It overrides DefaultValue to false.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class KubernetesAgentServiceAccountVariableFeatureToggle :
    InstanceFeatureToggle
{
    public KubernetesAgentServiceAccountVariableFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    {
    }

    public override string Owner => "Modern Deployments Team";

    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ1(2026);

    public override bool DefaultValue => false;
}
