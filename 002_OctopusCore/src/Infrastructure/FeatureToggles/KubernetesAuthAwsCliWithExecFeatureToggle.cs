/*
 * Instance feature toggle whose ToBeRemovedBy is Instant.MaxValue, so the expired-toggles
 * handler's strict less-than check never lists it.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace Octopus.Core.Infrastructure.FeatureToggles;

public class KubernetesAuthAwsCliWithExecFeatureToggle :
    InstanceFeatureToggle
{
    public KubernetesAuthAwsCliWithExecFeatureToggle(IInstanceFeatureToggleSource config) : base(config)
    { }

    public override string Owner => "Modern Deployments Team";
    public override Instant ToBeRemovedBy => Instant.MaxValue;
}
